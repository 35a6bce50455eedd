namespace Hi.RalroTraKits.Cloud;

/// <summary>The Chinese refusal pages.</summary>
public sealed partial record SentinelRefusalNotice
{
    /// <summary>Chinese (Traditional).</summary>
    private static readonly RefusalLanguage TraditionalChinese = new()
    {
        Title = "HiJob - 許可證",
        Lead = "HiJob 無法在本電腦上啟動：Sentinel 拒絕了 HiJob 所需的許可證請求。",
        Explanation = new Dictionary<SentinelRefusalCause, string>
        {
            [SentinelRefusalCause.RemoteDesktop] =
                "HiJob 需要單用戶許可證，而 Sentinel 令牌是透過遠端桌面工作階段搜尋到的。請停止 HiJob，在本電腦上本機登入，然後重新啟動它。",
            [SentinelRefusalCause.SeatsInUse] =
                "網路許可證的所有席位均已被佔用，可能是由目前未執行但在 Sentinel License Manager 重新啟動前仍持有許可證的電腦佔用的。如果問題仍然存在，請在執行該服務的電腦上重新啟動 Sentinel License Manager 服務。",
            [SentinelRefusalCause.LicenseOnKey] =
                "該應用程式的許可證已鎖定在 Sentinel USB 金鑰上，無法透過網路接管。請將該金鑰連接到本電腦，然後重新啟動 HiJob。",
            [SentinelRefusalCause.RuntimeMissing] =
                "Sentinel License Manager 未安裝在此電腦上，但它是檢視 Sentinel 令牌以及與 TCP License Server 通訊所需的。",
            [SentinelRefusalCause.RuntimeOlder] =
                "此電腦上的 Sentinel License Manager 版本低於 HiJob 的要求。",
            [SentinelRefusalCause.KeyNotFound] =
                "Sentinel License Manager 無法找到任何可用的 Sentinel 令牌。請將 SafeNet Sentinel USB 金鑰連接到此電腦，然後重新啟動 HiJob。",
            [SentinelRefusalCause.ManagerUnreachable] =
                "HiJob 根本無法連線到 Sentinel License Manager — 它可能已停止，或者版本過舊，無法滿足 HiJob 的要求。",
            [SentinelRefusalCause.Other] =
                "Sentinel License Manager 出於 HiJob 尚無專屬頁面的原因拒絕了該請求。",
        },
        Diagnostic = "HiHASP 狀態：{0} — SentinelCommProxy 狀態：{1}。",
        Advice_ = " Sentinel License Manager 建議：{0}",
        None = "無",
        Status = new Dictionary<int, string>
        {
            [7] = "未找到要使用的金鑰或許可證。",
            [27] = "受監視的軟體在終端伺服器上執行。",
            [31] = "程式的許可證位於目前已拔出的 Sentinel LDK 硬體金鑰中。",
            [33] = "無法與 Sentinel LDK License Manager 通訊。",
            [38] = "已使用的席位數等於可用的許可證數。",
            [41] = "程式的許可證位於目前已連接的 Sentinel LDK 硬體金鑰中。",
            [42] = "要使用的金鑰或許可證的版本與 Sentinel License Manager 伺服器不相容。",
        },
        Link = "更新頁面：",
    };

    /// <summary>Chinese (Simplified).</summary>
    private static readonly RefusalLanguage SimplifiedChinese = new()
    {
        Title = "HiJob - 许可证",
        Lead = "HiJob 无法在本计算机上启动：Sentinel 拒绝了 HiJob 所需的许可证请求。",
        Explanation = new Dictionary<SentinelRefusalCause, string>
        {
            [SentinelRefusalCause.RemoteDesktop] =
                "HiJob 需要单用户许可证，而 Sentinel 令牌是通过远程桌面会话搜索到的。请停止 HiJob，在本计算机上本地登录，然后重新启动它。",
            [SentinelRefusalCause.SeatsInUse] =
                "网络许可证的所有席位均已被占用，可能是由当前未运行但在 Sentinel License Manager 重新启动前仍持有许可证的计算机占用的。如果问题仍然存在，请在运行该服务的计算机上重新启动 Sentinel License Manager 服务。",
            [SentinelRefusalCause.LicenseOnKey] =
                "该应用程序的许可证已锁定在 Sentinel USB 密钥上，无法通过网络接管。请将该密钥连接到本计算机，然后重新启动 HiJob。",
            [SentinelRefusalCause.RuntimeMissing] =
                "Sentinel License Manager 未安装在此计算机上，但它是查看 Sentinel 令牌以及与 TCP License Server 通信所需的。",
            [SentinelRefusalCause.RuntimeOlder] =
                "此计算机上的 Sentinel License Manager 版本低于 HiJob 的要求。",
            [SentinelRefusalCause.KeyNotFound] =
                "Sentinel License Manager 无法找到任何可用的 Sentinel 令牌。请将 SafeNet Sentinel USB 密钥连接到此计算机，然后重新启动 HiJob。",
            [SentinelRefusalCause.ManagerUnreachable] =
                "HiJob 根本无法连接到 Sentinel License Manager — 它可能已停止，或者版本过旧，无法满足 HiJob 的要求。",
            [SentinelRefusalCause.Other] =
                "Sentinel License Manager 出于 HiJob 尚无专属页面的原因拒绝了该请求。",
        },
        Diagnostic = "HiHASP 状态：{0} — SentinelCommProxy 状态：{1}。",
        Advice_ = " Sentinel License Manager 建议：{0}",
        None = "无",
        Status = new Dictionary<int, string>
        {
            [7] = "未找到要使用的密钥或许可证。",
            [27] = "受监视的软件在终端服务器上执行。",
            [31] = "程序的许可证位于当前已拔出的 Sentinel LDK 硬件密钥中。",
            [33] = "无法与 Sentinel LDK License Manager 通信。",
            [38] = "已使用的席位数等于可用的许可证数。",
            [41] = "程序的许可证位于当前已连接的 Sentinel LDK 硬件密钥中。",
            [42] = "要使用的密钥或许可证的版本与 Sentinel License Manager 服务器不兼容。",
        },
        Link = "更新页面：",
    };
}
