using System.Globalization;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The launcher speaks the player's language: Greek on a Greek Windows, English everywhere else.
/// Every sentence is written out in both at the place it is used.
/// </summary>
public static class L10n
{
    private static bool Greek => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "el";

    public static string T(string english, string greek) => Greek ? greek : english;

    /// <summary>"1 file", "3 files", in the same language as <see cref="T"/>.</summary>
    public static string Files(int n) =>
        n == 1 ? T("1 file", "1 αρχείο") : n + T(" files", " αρχεία");
}
