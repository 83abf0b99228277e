/*
 * Main-screen sections numbered 0 to 5, followed by KInfo 10 and KConfiguration 11.
 */
namespace ElsaBex
{
    public enum ViewsMain
    {
        Info,
        Configuration,
        Maintenance,
        Database,
        Inventory,
        Tag,
        KInfo=10,
        KConfiguration,
    }
}
