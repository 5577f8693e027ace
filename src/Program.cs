/*
 * Sets up Windows Forms, then runs the main window until it closes.
 */
namespace JALLANOR;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
    }
}
