/*
 * Provides a WPF user control for working with tag fields, bound to the application-wide main view
 * model taken from App.AppData. The constructor and the Unloaded handler both call Clear, so the
 * view model's tag inputs, block lists and inventory are reset when the control is built and again
 * when it leaves the visual tree. Picking an inventory tag in the list copies its EPC as hex into
 * TagId and hides the popup overlay.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio;
using FUHDLL.Protocol.UDP;
using static ElsaBex.vm0_Main;
using static ElsaBex.App;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

namespace ElsaBex;

/// <summary>
/// uc1_Tag.xaml에 대한 상호 작용 논리
/// </summary>
public partial class uc1_Tag : System.Windows.Controls.UserControl
{   //--------------------------------------------------------------------------------------------------
    /// <summary>
    /// Holds the shared view model; the cast in the constructor throws if ViewModelMain is not a
    /// vm0_Main.
    /// </summary>
    vm0_Main vm; 
    public uc1_Tag()
    {
        // Must be assigned before Clear runs, since Clear writes only through this field.
        vm = (vm0_Main)App.AppData.ViewModelMain;

        InitializeComponent();
        // XAML bindings resolve against the shared view model.
        this.DataContext = vm;

        Clear();
        // Resetting on unload clears the values this control wrote into the shared view model.
        this.Unloaded += uc1_Tag_Unloaded;
    }
    //--------------------------------------------------------------------------------------------------
    private void uc1_Tag_Unloaded(object sender, RoutedEventArgs e)
    {
        Clear();
    }
    //--------------------------------------------------------------------------------------------------
    public void Clear()
    {
        // Text inputs become empty strings rather than null, and the counts and start address
        // return to zero.
        this.vm.TagId = "";
        this.vm.AccessPassword = "";
        this.vm.NewEpc = "";
        this.vm.KillPassword = "";
        this.vm.StartAddress = 0;
        // FirstOrDefault yields null if no bank is the EPC bank, leaving no bank selected.
        this.vm.SelectedMemoryBank = vm.AvailableMemoryBanks.FirstOrDefault(b => b.Id == (int)TagMemoryBank.EPC);
        this.vm.BlockReadCount = 0;
        this.vm.ReadDataBlocks.Clear();
        this.vm.BlockWriteCount = 0;
        this.vm.WriteDataBlocks.Clear();
        this.vm.ClearInventoryTags();
    }

    //--------------------------------------------------------------------------------------------------
    
    private void btnClosePopup_Click(object sender, RoutedEventArgs e)
    {
        // Hides the overlay without changing TagId.
        popupOverlay.Visibility = Visibility.Collapsed;
    }
    private void btnEPCProgram_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    private void btnKill_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    private void btnReadTagData_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    private void btnWriteTagData_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    private void btnOpenSelectTag_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    private void btnReloadInventory_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    private void lstTags_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // AddedItems is empty when the selection is only removed, so TagId is kept. Only the first
        // added item is used, and it is used only if it is an InventoryTagInfo.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is InventoryTagInfo tag)
        {
            vm.TagId = Library.BytesToHex(tag.Epc);
            popupOverlay.Visibility = Visibility.Collapsed;
        } 
    }

    //--------------------------------------------------------------------------------------------------
    
    private void Inventory_Read()
    {
        App.ShowMessage("Not yet supported...", MessageType.Error);
    }
    
    //==================================================================================================
}
