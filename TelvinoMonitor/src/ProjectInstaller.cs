using System.ComponentModel;
using System.Configuration.Install;

namespace Quasavia
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// The designer part installs the service as LocalSystem with automatic start.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
