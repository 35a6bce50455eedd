/*
 * Backs a user control by resolving the shared project service and user service from the
 * application's service provider before the XAML is built.
 */
using Hi.Common;
using Hi.MachiningProcs;
using Hi.SessionCommands;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using Hi.RalroTraKits;

namespace RalroTra_2025_win_desktop.Mission
{
    /// <summary>
    /// NcOptOptionPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class NcOptOptionPanel : UserControl
    {
        public LocalProjectService MachiningProjectService { get; }
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;
        public UserService AppService { get; }

        public NcOptOptionPanel()
        {
            // GetRequiredService throws when a service is not registered, so construction fails
            // instead of leaving either property null.
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            AppService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();
        }
    }
}
