/*
 * Holds the English, French and Spanish refusal pages and maps a culture to the language tag that
 * PageOf turns into one of them. Compose formats Diagnostic with the two probe statuses (None
 * stands in for a missing one), adds Advice_ when Status knows the decisive code, and indexes
 * Explanation by cause with no fallback. So every page keeps an entry for each of the eight causes
 * CauseOf can return, or Compose throws KeyNotFoundException. Status is read with TryGetValue, so
 * codes missing from a page only drop the advice sentence.
 */
using System.Globalization;

namespace Hi.RalroTraKits.Cloud;

/// <summary>The English, French and Spanish refusal pages, and the choice of the page's language
/// by culture.</summary>
public sealed partial record SentinelRefusalNotice
{
    /// <summary>The English page; the one for every language the product has no page for.</summary>
    private static readonly RefusalLanguage English = new()
    {
        Title = "HiJob — license",
        Lead = "HiJob cannot start on this computer: the Sentinel rejected the request for the license it requires.",
        Explanation = new Dictionary<SentinelRefusalCause, string>
        {
            [SentinelRefusalCause.RemoteDesktop] =
                "HiJob needs single-user licenses and a Sentinel token was searched over a Remote Desktop " +
                "session. Stop HiJob, connect to the computer locally, and start it again.",
            [SentinelRefusalCause.SeatsInUse] =
                "All the seats of the network license are taken, possibly by computers that are not running " +
                "now but hold their license until the Sentinel License Manager restarts. If that remains, " +
                "restart the Sentinel License Manager service on the computer running it.",
            [SentinelRefusalCause.LicenseOnKey] =
                "The license of the application is locked to a Sentinel USB key and cannot be taken over the " +
                "network. Plug that key on this computer and start HiJob again.",
            [SentinelRefusalCause.RuntimeMissing] =
                "The Sentinel License Manager is not installed on this computer, yet it is needed to see the " +
                "Sentinel tokens and talk to the TCP License Server.",
            [SentinelRefusalCause.RuntimeOlder] =
                "The Sentinel License Manager on this computer is older than what HiJob requires.",
            [SentinelRefusalCause.KeyNotFound] =
                "The Sentinel License Manager could not find any Sentinel token to use. Plug the SafeNet " +
                "Sentinel USB key on this computer and start HiJob again.",
            [SentinelRefusalCause.ManagerUnreachable] =
                "HiJob could not reach the Sentinel License Manager at all — it may be stopped or too old for " +
                "what HiJob requires.",
            [SentinelRefusalCause.Other] =
                "The Sentinel License Manager refused the request for a reason HiJob has no special page for.",
        },
        Diagnostic = "HiHASP status: {0} — SentinelCommProxy status: {1}.",
        None = "none",
        Status = new Dictionary<int, string>
        {
            [7] = "The key or the license to use was not found.",
            [27] = "The software monitored is executed on a terminal server.",
            [31] = "The license for the program exists in a Sentinel LDK hardware key that is currently detached.",
            [33] = "Unable to communicate with the Sentinel LDK License Manager.",
            [38] = "The number of seats used is equal to the number of licenses available.",
            [41] = "The license for the program exists in a Sentinel LDK hardware key that is currently connected.",
            [42] = "The version of the Sentinel License Manager is older than the required version.",
        },
        Link = "Update page:",
    };

    /// <summary>
    /// French page; it sets its own Advice_ so the advice sentence appended to the diagnostic is in
    /// French rather than the class default. Its Explanation keys must stay in step with CauseOf,
    /// and Diagnostic must keep both {0} and {1} because Compose always passes two arguments.
    /// </summary>
    private static readonly RefusalLanguage French = new()
    {
        Title = "HiJob — licence",
        Lead = "HiJob ne peut pas démarrer sur cet ordinateur : le Sentinel a refusé la demande de licence qu'il exige.",
        Explanation = new Dictionary<SentinelRefusalCause, string>
        {
            [SentinelRefusalCause.RemoteDesktop] =
                "HiJob a besoin de licences monohandlues et un jeton Sentinel a été cherché via une session " +
                "Bureau à distance. Arrêtez HiJob, connectez-vous localement à l'ordinateur, puis redémarrez-le.",
            [SentinelRefusalCause.SeatsInUse] =
                "Toutes les places de la licence réseau sont prises, éventuellement par des ordinateurs qui ne " +
                "fonctionnent plus en ce moment mais conservent leur licence jusqu'au redémarrage du Sentinel " +
                "License Manager. Si cela persiste, redémarrez le service Sentinel License Manager de l'ordinateur " +
                "qui l'exécute.",
            [SentinelRefusalCause.LicenseOnKey] =
                "La licence de l'application est verrouillée sur une clé USB Sentinel et ne peut pas être " +
                "reprise par le réseau. Branchez cette clé sur cet ordinateur, puis redémarrez HiJob.",
            [SentinelRefusalCause.RuntimeMissing] =
                "Le Sentinel License Manager n'est pas installé sur cet ordinateur, alors qu'il est " +
                "nécessaire pour voir les jetons Sentinel et communiquer avec le TCP License Server.",
            [SentinelRefusalCause.RuntimeOlder] =
                "Le Sentinel License Manager installé sur cet ordinateur est antérieur à ce que HiJob exige.",
            [SentinelRefusalCause.KeyNotFound] =
                "Le Sentinel License Manager n'a trouvé aucun jeton Sentinel à utiliser. Branchez la clé " +
                "USB Sentinel SafeNet sur cet ordinateur, puis redémarrez HiJob.",
            [SentinelRefusalCause.ManagerUnreachable] =
                "HiJob n'a pas pu joindre le Sentinel License Manager du tout — il est peut-être arrêté, " +
                "ou trop ancien pour ce dont HiJob y a besoin.",
            [SentinelRefusalCause.Other] =
                "Le Sentinel License Manager a refusé la demande pour une raison HiJob n'y connaît pas de page propre.",
        },
        Diagnostic = "État HiHASP : {0} — état SentinelCommProxy : {1}.",
        Advice_ = " Conseil du Sentinel License Manager : {0}",
        None = "aucun",
        Status = new Dictionary<int, string>
        {
            [7] = "La clé ou la licence à utiliser est introuvable.",
            [27] = "Le logiciel de Sentinel License Manager est installé sur un serveur de terminaux.",
            [31] = "La licence de votre programme située dans clé HASP Sentinel actuellement déconnectée.",
            [33] = "Impossible de communiquer avec le Sentinel License Manager.",
            [38] = "Le nombre de places utilisées est égale au nombre de licences disponibles.",
            [41] = "La licence de votre programme située dans clé HASP Sentinel est connecté.",
            [42] = "La clé, ou la licence à utiliser, est dans une version incompatible avec le serveur Sentinel License Manager.",
        },
        Link = "Page de mise à jour :",
    };

    /// <summary>
    /// Spanish page, chosen when LanguageOf returns "es". Like the other pages, Explanation needs
    /// all eight causes, and the Status keys are the manager codes Compose may look up for advice.
    /// </summary>
    private static readonly RefusalLanguage Spanish = new()
    {
        Title = "HiJob — licencia",
        Lead = "HiJob no puede iniciar en este equipo: el Sentinel ha rechazado la solicitud de licencia que HiJob requiere.",
        Explanation = new Dictionary<SentinelRefusalCause, string>
        {
            [SentinelRefusalCause.RemoteDesktop] =
                "HiJob necesita licencias monousuario y se ha buscado un token Sentinel a través de una sesión " +
                "de Escritorio remoto. Detenga HiJob, conéctese localmente al equipo y reinícielo.",
            [SentinelRefusalCause.SeatsInUse] =
                "Todas las plazas de la licencia de red están ocupadas, posiblemente por equipos que no están " +
                "funcionando en este momento pero que mantienen su licencia hasta que se reinicie Sentinel License " +
                "Manager. Si esto persiste, reinicie el servicio Sentinel License Manager en el equipo que lo ejecuta.",
            [SentinelRefusalCause.LicenseOnKey] =
                "La licencia de la aplicación está bloqueada en una llave USB Sentinel y no puede tomarse " +
                "por red. Conecte esa llave a este equipo y reinicie HiJob.",
            [SentinelRefusalCause.RuntimeMissing] =
                "Sentinel License Manager no está instalado en este equipo, pero es necesario para ver los " +
                "tokens Sentinel y conversar con el TCP License Server.",
            [SentinelRefusalCause.RuntimeOlder] =
                "Sentinel License Manager en este equipo es más antiguo de lo que HiJob requiere.",
            [SentinelRefusalCause.KeyNotFound] =
                "Sentinel License Manager no ha encontrado ningún token Sentinel que usar. Conecte la llave USB " +
                "Sentinel SafeNet en este equipo y reinicie HiJob.",
            [SentinelRefusalCause.ManagerUnreachable] =
                "HiJob no ha podido contactar con Sentinel License Manager en absoluto — puede estar detenido " +
                "o ser demasiado antiguo para lo que HiJob exige.",
            [SentinelRefusalCause.Other] =
                "Sentinel License Manager ha rechazado la solicitud por una razón para la que HiJob no tiene una página especial.",
        },
        Diagnostic = "Estado HiHASP: {0} — estado SentinelCommProxy: {1}.",
        None = "ninguno",
        Status = new Dictionary<int, string>
        {
            [7] = "La llave o licencia a utilizar no ha sido encontrada.",
            [27] = "El programa monitorizado se ejecuta en un Terminal server.",
            [31] = "La licencia para esta aplicación se encuentra en una llave HASP Sentinel que actualmente esta desconectada.",
            [33] = "No es posible comunicar con el Sentinel License Manager.",
            [38] = "El número de puestos utilizados es igual al número de licencias disponibles.",
            [41] = "La licencia para esta aplicación está presente en una llave HASP Sentinel que esta conectada.",
            [42] = "La llave, o licencia, a utilizar esta en una versión incompatible con el Sentinel License Manager.",
        },
        Link = "Página de actualización:",
    };

    /// <summary>The language of the page for <paramref name="culture"/>: French, Spanish, or
    /// Chinese, Simplified or Traditional by the script or region subtag (Traditional when none
    /// names one); English for every other language.</summary>
    public static string LanguageOf(CultureInfo? culture)
    {
        // A null culture is treated as English. CultureInfo.InvariantCulture has an empty Name;
        // splitting it yields a single empty part, so parts[0] always exists and the result falls
        // through to "en".
        var name = culture?.Name ?? "en";
        // Both '-' and '_' separate subtags, so "zh_TW" and "zh-TW" are read the same way.
        var parts = name.Split('-', '_');
        // The primary subtag is compared in lower case, so "FR-ca" still gives "fr".
        var language = parts[0].ToLowerInvariant();
        // Only Chinese looks past the first subtag; for every other language the region and script
        // are ignored, e.g. "fr-CA" gives "fr".
        if (language != "zh")
        {
            // The returned strings must match the cases in PageOf exactly; any other language,
            // such as "de-DE", gets "en" and so the English page.
            if (language == "fr" || language == "es") return language;
            return "en";
        }
        // Subtags are scanned left to right, and the first one that names a script or region
        // decides, so "zh-Hant-CN" gives zh-Hant while "zh-Hans-HK" gives zh-Hans. Subtags that
        // match nothing, such as a variant, are skipped.
        for (int i = 1; i < parts.Length; i++)
        {
            // Upper-casing makes the match case-insensitive, so "Hans", "hans" and "HANS" are
            // equal.
            switch (parts[i].ToUpperInvariant())
            {
                // The Simplified script subtag, the two regions listed with it, and the legacy CHS
                // tag select Simplified Chinese; for example "zh-CN" and "zh-SG" both return
                // zh-Hans.
                case "HANS":
                case "CN":
                case "SG":
                case "CHS":
                    return "zh-Hans";
                // The Traditional script subtag, the three regions listed with it, and the legacy
                // CHT tag select Traditional Chinese; for example "zh-TW" returns zh-Hant.
                case "HANT":
                case "HK":
                case "MO":
                case "TW":
                case "CHT":
                    return "zh-Hant";
            }
        }
        // When no subtag names a script or region, as with plain "zh" or "zh-Latn", Traditional
        // Chinese is the default.
        return "zh-Hant";
    }
}
