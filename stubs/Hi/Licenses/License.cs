// Stand-in for the licence engine Hi.Licenses (not in the repository): it refuses every feature.
// No key, setting, date or call turns a feature on.
namespace Hi.Licenses;

/// <summary>The features a login can hold.</summary>
public enum AuthFeature
{
    Physics,
    HostHiApi,
    SubstituteDriver,
}

/// <summary>Feature logins; the stand-in holds none.</summary>
public static class License
{
    public static bool IsLoggedIn(AuthFeature feature) => false;

    public static void LogInAll()
    {
    }

    public static void LogOutAll()
    {
    }
}

/// <summary>Picks the status that decides a refusal out of the host and substitute statuses.</summary>
public static class MainLicenseStatus
{
    public static int? Decisive(int? hiApiStatus, int? substituteStatus) => hiApiStatus ?? substituteStatus;
}
