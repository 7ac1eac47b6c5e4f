/*
 * Supplies the support prompt's purpose text and maps each SupportDestination to a fixed donation
 * page URI. A value outside the enum throws ArgumentOutOfRangeException.
 */
namespace Tiny11Builder.App;

internal enum SupportDestination { Sponsors, Kofi, Patreon, PayPal }

internal static class ProjectSupport
{
    public static string Purpose => UiText.FromEnglish("Help fund development time, testing across Windows releases and fixes for reported problems. All app features remain free.");

    public static Uri Link(SupportDestination destination) => destination switch
    {
        SupportDestination.Sponsors => new Uri("https://github.com/sponsors/sample-author"),
        SupportDestination.Kofi => new Uri("https://ko-fi.com/sample-author"),
        SupportDestination.Patreon => new Uri("https://www.patreon.com/sample-author"),
        SupportDestination.PayPal => new Uri("https://paypal.me/sample-author"),
        _ => throw new ArgumentOutOfRangeException(nameof(destination))
    };
}
