using System.Windows.Forms;
using WarehouseInventory.App;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
