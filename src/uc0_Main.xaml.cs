using System.Windows.Controls;

namespace ElsaBex
{
    /// <summary>
    /// The main view: the connected device and the tabs of the main area.
    /// </summary>
    public partial class uc0_Main : UserControl, IViewControl
    {
        public Views Id
        {
            get
            {
                return Views.Main;
            }
        }

        public uc0_Main()
        {
            InitializeComponent();
            this.DataContext = App.AppData.ViewModelMain;
        }
    }
}
