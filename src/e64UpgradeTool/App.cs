using System.Diagnostics;
using e64UpgradeTool;

namespace e64UpgradeTool
{
    public partial class App : System.Windows.Application
    {
        public App()
        {
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {

            this.StartupUri = new System.Uri("Window1.xaml", System.UriKind.Relative);
        }

        // <summary>
        // Application Entry Point.
        // </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            e64UpgradeTool.App app = new e64UpgradeTool.App();
            app.InitializeComponent();
            app.Run();
        }
    }

}
