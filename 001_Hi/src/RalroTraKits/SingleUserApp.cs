/*
 * Holds process-wide host and user settings for a single-user app and brackets its lifetime.
 * AppBegin loads host settings from file when present, logs in licenses, starts the display engine
 * and then a Mongo server on the configured port; AppEnd tears these down roughly in reverse. User
 * settings are read from file once, when the class first initializes.
 */
#nullable enable

using System;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Licenses;
using Hi.MongoUtils;

namespace Hi.RalroTraKits
{
    /// <summary>
    /// 适用于小型（无网络）、单机、单用户项目的简易系统
    /// </summary>
    public static class SingleUserApp
    {
        public const string HostConfigPath = "ralrotra-host-config.xml";
        public const string UserConfigPath = "ralrotra-user-config.xml";

        /// <summary>
        /// 主机设置
        /// </summary>
        public static HostConfig HostConfig { get; set; } = new HostConfig();

        /// <summary>
        /// 用户设置
        /// </summary>
        public static UserConfig UserConfig => UserEnv.UserConfig;

        static readonly LooseRunner LooseRunner = new LooseRunner();

        /// <summary>
        /// 用户环境
        /// </summary>
        private static readonly Lazy<UserEnv> UserEnvLazy = new Lazy<UserEnv>(() =>
        {
            UserEnv userEnv = new UserEnv();
            UserConfig.Reg();
            if (AppPath.GetApp().UserConfigPath.FileExists())
            {
                userEnv.UserConfig = XFactory.GenByFile<UserConfig>(AppPath.Host, AppPath.GetApp().UserConfigPath);
            }

            return userEnv;
        });
        /// <summary>
        /// Static initializers run in textual order, so UserEnvLazy already exists here; reading
        /// Value at once means the user file is loaded on first use of the class, not deferred.
        /// </summary>
        public static UserEnv UserEnv = UserEnvLazy.Value;

        public static void SaveUserConfig()
        {
            try
            {
                XmlUtil.MakeXmlSourceFile(UserConfig, AppPath.GetApp().UserConfigPath);
            }
            catch (Exception e)
            {
                // Failures are shown and swallowed, so callers never learn whether the save
                // succeeded.
                ExceptionUtil.ShowException(e);
            }
        }

        public static void LooseSaveUserConfig()
        {
            LooseRunner.TryRun(c =>
            {
                SaveUserConfig();
            });
        }

        public static void AppBegin()
        {
            HostConfig.Reg();
            // Without a file, the default instance created above stays, and its MongoPort is used
            // below.
            if (AppPath.GetApp().HostConfigPath.FileExists())
                HostConfig = XFactory.GenByFile<HostConfig>(AppPath.Host, AppPath.GetApp().HostConfigPath);
            License.LogInAll();

            DispEngine.Init();

            MongoServer.Default = MongoServer.Run(new MongoRunnerOptions()
            {
                MongoPort = HostConfig.MongoPort,
            });
        }

        public static void AppEnd()
        {
            LooseRunner.Dispose();

            MongoServer.Default?.Dispose();
            DispEngine.FinishDisp();
            License.LogOutAll();
        }
    }
}
