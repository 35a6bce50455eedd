/*
 * Toolbar that drives the pace player of the current machining project through six routed
 * commands: start, pause, run line, run step, stop and reset. On Loaded it subscribes to project
 * changes from the local project service, and each change moves the player-event subscription to
 * the new project. Project changes and player events all marshal UpdateUI onto the dispatcher.
 * UpdateUI sets the status text and colour, then makes WPF requery the CanExecute handlers, which
 * read the player's running, locked and finished flags. Reset runs on a worker task, and its
 * button stays disabled until the task ends.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Extensions.DependencyInjection;

using Hi.Common;
using Hi.MachiningProcs;


namespace RalroTra_2025_win_desktop.Play;

public partial class PlayerToolBar : ToolBar
{
    // --- 命令定义  ---
    // 启动
    public static readonly RoutedCommand StartCommand = new RoutedCommand("Start", typeof(PlayerToolBar));
    // 暂停
    public static readonly RoutedCommand PauseCommand = new RoutedCommand("Pause", typeof(PlayerToolBar));
    // 单行
    public static readonly RoutedCommand RunLineCommand = new RoutedCommand("RunLine", typeof(PlayerToolBar));
    // 单步
    public static readonly RoutedCommand RunStepCommand = new RoutedCommand("RunStep", typeof(PlayerToolBar));
    // 停止
    public static readonly RoutedCommand StopCommand = new RoutedCommand("Stop", typeof(PlayerToolBar));
    // 复位
    public static readonly RoutedCommand ResetCommand = new RoutedCommand("Reset", typeof(PlayerToolBar));


    /// <summary>
    /// MachiningProject reads through this service on every access, so the toolbar never holds a
    /// stale project reference except in _subscribedProject.
    /// </summary>
    public LocalProjectService MachiningProjectService { get; }
    public MachiningProject? MachiningProject => this.MachiningProjectService?.MachiningProject;

    /// <summary>
    /// The project whose player events currently reach this toolbar. It is kept so the handlers can
    /// be removed from the old player when the project changes or the control unloads.
    /// </summary>
    private MachiningProject? _subscribedProject;

    /// <summary>
    /// 构造函数
    /// </summary>
    public PlayerToolBar()
    {
        // GetRequiredService throws if LocalProjectService is not registered.
        this.MachiningProjectService =
            App.ServiceProvider!.GetRequiredService<LocalProjectService>();

        InitializeComponent();

        InitializeCommands();
        // Shows the initial status before any subscription exists, since no player event has fired
        // yet.
        UpdateUI();

        // 事件订阅应放在 Loaded/Unloaded 回调中，并先退订
        this.Loaded += OnLoaded;
        // WPF can raise Loaded and Unloaded more than once, for example when the control is
        // re-hosted. Subscriptions therefore live here rather than in the constructor.
        this.Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 订阅服务层项目变更
        MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        // Removing the handler before adding it keeps exactly one registration if Loaded fires
        // twice without an Unloaded in between.
        MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;

        // 用当前项目同步订阅
        OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        // Passing null detaches the player handlers and clears _subscribedProject.
        SubscribeToProject(null);
    }

    /// <summary>
    /// 服务层项目变更后，绑定到新的 PacePlayer，并刷新 UI
    /// </summary>
    private void OnServiceProjectChanged(MachiningProject? project, string? path)
    {
        SubscribeToProject(project);
        // Invoke marshals the refresh to the UI thread in case the service raises the event from
        // another thread.
        Dispatcher.Invoke(UpdateUI);
    }

    private void SubscribeToProject(MachiningProject? project)
    {
        // 先退订
        if (_subscribedProject != null)
        {
            // All three events share one handler, which ignores its bool argument and simply
            // redraws the state.
            _subscribedProject.PacePlayer.IsLockedChangedEvent -= OnPlayerLockedChanged;
            _subscribedProject.PacePlayer.IsRunningChangedEvent -= OnPlayerLockedChanged;
            _subscribedProject.PacePlayer.IsFinishedChangedEvent -= OnPlayerLockedChanged;
        }

        // The handlers are removed and re-added even when the same project is passed, so repeat
        // calls never stack handlers.
        _subscribedProject = project;

        if (_subscribedProject != null)
        {
            _subscribedProject.PacePlayer.IsLockedChangedEvent += OnPlayerLockedChanged;
            _subscribedProject.PacePlayer.IsRunningChangedEvent += OnPlayerLockedChanged;
            _subscribedProject.PacePlayer.IsFinishedChangedEvent += OnPlayerLockedChanged;
        }
    }

    /// <summary>
    /// 初始化路由命令
    /// </summary>
    private void InitializeCommands()
    {
        // 为每个命令创建 CommandBinding，将其连接到具体的执行和可用性逻辑
        this.CommandBindings.Add(new CommandBinding(StartCommand, ExecuteStart, CanExecuteStart));
        this.CommandBindings.Add(new CommandBinding(PauseCommand, ExecutePause, CanExecutePause));
        this.CommandBindings.Add(new CommandBinding(RunLineCommand, ExecuteRunLine, CanExecuteRunLine));
        this.CommandBindings.Add(new CommandBinding(RunStepCommand, ExecuteRunStep, CanExecuteRunStep));
        this.CommandBindings.Add(new CommandBinding(StopCommand, ExecuteStop, CanExecuteStop));
        this.CommandBindings.Add(new CommandBinding(ResetCommand, ExecuteReset, CanExecuteReset));
    }

    /// <summary>
    /// 路由命令可用性
    /// </summary>
    private bool CanStart => MachiningProject is { } project && !project.PacePlayer.IsRunning && !project.PacePlayer.IsFinished;
    /// <summary>
    /// A paused player (locked, not running, not finished) allows Start, run line, run step, Stop
    /// and Reset, but not Pause. A finished player allows only Stop and Reset.
    /// </summary>
    private bool CanPause => MachiningProject is { } project && project.PacePlayer.IsRunning;
    private bool CanRunLineOrStep => MachiningProject is { } project && !project.PacePlayer.IsFinished;
    private bool CanStop => MachiningProject is { } project && (project.PacePlayer.IsLocked || project.PacePlayer.IsFinished);
    private bool CanReset => MachiningProject is { };

    /// <summary>
    /// WPF calls these handlers whenever commands are requeried, which UpdateUI forces after each
    /// state change.
    /// </summary>
    private void CanExecuteStart(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = CanStart;
    private void CanExecutePause(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = CanPause;
    private void CanExecuteRunLine(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = CanRunLineOrStep;
    private void CanExecuteRunStep(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = CanRunLineOrStep;
    private void CanExecuteStop(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = CanStop;
    private void CanExecuteReset(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = CanReset;

    /// <summary>
    /// 更新界面
    /// </summary>
    private void OnPlayerLockedChanged(bool isLocked)
        => Dispatcher.Invoke(UpdateUI);

    /// <summary>
    /// The checks run in priority order. A running player shows Running even while locked, and a
    /// locked player shows Paused even if it is also finished. FindResource throws if a key is
    /// missing.
    /// </summary>
    private void UpdateUI()
    {
        MachiningProject? project = this.MachiningProject;

        if (project == null)
        {
            this.StatusTextBlock.Text = (string)this.FindResource("Player_Status_NoProject")!;
            this.StatusTextBlock.Background = Brushes.LightGray;
            return;
        }

        PacePlayer player = project.PacePlayer;

        if (player.IsRunning)
        {
            // 运行中
            this.StatusTextBlock.Text = (string)this.FindResource("Player_Status_Running")!;
            this.StatusTextBlock.Background = Brushes.Yellow;
        }
        else if (player.IsLocked)
        {
            // 已锁定
            this.StatusTextBlock.Text = (string)this.FindResource("Player_Status_Paused")!;
            this.StatusTextBlock.Background = Brushes.LightGray;
        }
        else if (player.IsFinished)
        {
            // 已完成
            this.StatusTextBlock.Text = (string)this.FindResource("Player_Status_Finished")!;
            this.StatusTextBlock.Background = Brushes.LightGreen;
        }
        else
        {
            // 已解锁
            this.StatusTextBlock.Text = (string)this.FindResource("Player_Status_Ready")!;
            this.StatusTextBlock.Background = Brushes.LightGreen;
        }

        // Player flag changes are not input events, so WPF would not requery CanExecute on its
        // own. Without this call, the buttons would keep their old enabled state.
        CommandManager.InvalidateRequerySuggested();
    }


    /// <summary>
    /// 跑
    /// </summary>
    private void ExecuteStart(object sender, ExecutedRoutedEventArgs e)
    {
        // The pattern captures the project once, so every later step acts on the same instance
        // even if the service swaps projects.
        if (this.MachiningProject is not { } project)
            return;

        // An unlocked player starts fresh. A locked player is resumed only when it is neither
        // running nor finished; in every other case nothing happens. The player plays the mission
        // of the open session, so a session is begun first (an open one is kept).
        if (!project.PacePlayer.IsLocked)
        {
            this.MachiningProjectService.BeginSession();
            project.PacePlayer.Start();
        }
        else if (!project.PacePlayer.IsRunning && !project.PacePlayer.IsFinished)
            project.PacePlayer.Resume();
    }

    /// <summary>
    /// 暂停
    /// </summary>
    private void ExecutePause(object sender, ExecutedRoutedEventArgs e)
    {
        if (this.MachiningProject is not { } project)
            return;

        project.PacePlayer.Pause();
    }

    /// <summary>
    /// 单行
    /// </summary>
    private void ExecuteRunLine(object sender, ExecutedRoutedEventArgs e)
    {
        if (this.MachiningProject is not { } project)
            return;

        BeginSessionIfUnlocked(project);
        // Run line goes through the NC runner and runs to the end of the current line, not to the
        // next pace.
        project.NcRunner.RunToLineEnd();
    }

    /// <summary>
    /// 单步
    /// </summary>
    private void ExecuteRunStep(object sender, ExecutedRoutedEventArgs e)
    {
        if (this.MachiningProject is not { } project)
            return;

        BeginSessionIfUnlocked(project);
        // Run step advances the pace player by one pace.
        project.PacePlayer.RunToNextPace();
    }

    /// <summary>
    /// Run Line and Run Step start the mission when the player is not locked; as for Start, the
    /// player plays the mission of the open session, so a session is begun first.
    /// </summary>
    private void BeginSessionIfUnlocked(MachiningProject project)
    {
        if (!project.PacePlayer.IsLocked)
            this.MachiningProjectService.BeginSession();
    }

    /// <summary>
    /// 停止
    /// </summary>
    private void ExecuteStop(object sender, ExecutedRoutedEventArgs e)
    {
        if (this.MachiningProject is not { } project)
            return;

        // CanStop allows this only while the player is locked or finished.
        project.PacePlayer.Terminate();
    }

    /// <summary>
    /// 复位
    /// </summary>
    private async void ExecuteReset(object sender, ExecutedRoutedEventArgs e)
    {
        // The project is captured before the await, so the background reset acts on this instance.
        var project = this.MachiningProject;
        if (project == null)
            return;


        // CanReset only checks that a project exists, so the button is disabled to stop a second
        // click from starting another reset while one is still running.
        this.ResetButton.IsEnabled = false;

        // Task.Run moves Reset to a thread-pool thread to keep the UI responsive. Exceptions from
        // it pass through ExceptionUtil.ShowIfCatched with this control.
        await ExceptionUtil.ShowIfCatched(Task.Run(() => {
            project.PacePlayer.Reset();
            }), this);

        // The continuation after the await resumes on the UI thread, so the button can be touched
        // directly here.
        this.ResetButton.IsEnabled = true;
    }
}
