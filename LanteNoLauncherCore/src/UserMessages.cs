namespace LanteNo.Launcher.Core;

/// <summary>
/// The one short sentence a player reads for each kind of failure. Only the exception's
/// <see cref="LauncherException.Detail"/> (a drive, a folder, or a sentence already written for
/// the player) is ever added; the technical message stays in the log.
/// </summary>
public static class UserMessages
{
    /// <summary>
    /// Only Kind and Detail reach the player; the exception message is never shown.
    /// </summary>
    public static string For(LauncherException ex) => For(ex.Kind, ex.Detail);

    public static string For(ErrorKind kind) => For(kind, null);

    /// <summary>
    /// Each arm gives the English text and then the Greek one, and both must be kept in step.
    /// </summary>
    private static string For(ErrorKind kind, string? detail) => kind switch
    {
        ErrorKind.Offline => L10n.T("No internet connection. Check your connection and try again.",
            "Δεν υπάρχει σύνδεση στο διαδίκτυο. Ελέγξτε τη σύνδεσή σας και δοκιμάστε ξανά."),
        ErrorKind.ServerDown => L10n.T("The game server is not answering right now. Try again in a few minutes.",
            "Ο διακομιστής του παιχνιδιού δεν απαντά αυτή τη στιγμή. Δοκιμάστε ξανά σε λίγα λεπτά."),
        ErrorKind.DiskFull => L10n.T($"Not enough free space{With(" on ", detail)}. Free some space and try again.",
            $"Δεν υπάρχει αρκετός ελεύθερος χώρος{With(" στο ", detail)}. Ελευθερώστε χώρο και δοκιμάστε ξανά."),
        ErrorKind.AntivirusRemovedGame => L10n.T($"Your antivirus blocked or removed a game file{With(" in ", detail)}. Allow the game folder in your antivirus and try again.",
            $"Το antivirus μπλόκαρε ή αφαίρεσε ένα αρχείο του παιχνιδιού{With(" στο ", detail)}. Επιτρέψτε τον φάκελο του παιχνιδιού στο antivirus και δοκιμάστε ξανά."),
        ErrorKind.FolderNotWritable => L10n.T($"The launcher cannot write to {detail ?? "the game folder"}. Choose another folder.",
            $"Ο launcher δεν μπορεί να γράψει στο {detail ?? "φάκελο του παιχνιδιού"}. Επιλέξτε άλλον φάκελο."),
        // The detail of a refused folder is already the player's sentence.
        ErrorKind.FolderNotAllowed => detail ?? L10n.T("This folder cannot hold the game. Choose another folder.",
            "Αυτός ο φάκελος δεν μπορεί να φιλοξενήσει το παιχνίδι. Επιλέξτε άλλον φάκελο."),
        ErrorKind.GameRunning => L10n.T("The game is running. Close it and try again.",
            "Το παιχνίδι τρέχει. Κλείστε το και δοκιμάστε ξανά."),
        ErrorKind.DownloadInterrupted => L10n.T("The download was interrupted. Try again to continue where it stopped.",
            "Η λήψη διακόπηκε. Δοκιμάστε ξανά για να συνεχίσει από εκεί που σταμάτησε."),
        ErrorKind.DownloadCorrupt => L10n.T("A file arrived damaged. Try again to download it once more.",
            "Ένα αρχείο έφτασε κατεστραμμένο. Δοκιμάστε ξανά για να κατέβει πάλι."),
        ErrorKind.ManifestInvalid => L10n.T("The update information from the server cannot be trusted. Try again later.",
            "Οι πληροφορίες ενημέρωσης από τον διακομιστή δεν είναι αξιόπιστες. Δοκιμάστε ξανά αργότερα."),
        ErrorKind.NotConfigured => L10n.T("This launcher is not set up correctly. Download it again from the LanteNo website.",
            "Αυτός ο launcher δεν έχει ρυθμιστεί σωστά. Κατεβάστε τον ξανά από τον ιστότοπο του LanteNo."),
        ErrorKind.GameNeedsElevation => L10n.T("The game asks to be started as administrator.",
            "Το παιχνίδι ζητά να ξεκινήσει ως διαχειριστής."),
        ErrorKind.ElevationCancelled => L10n.T("The game was not started: the administrator request was declined.",
            "Το παιχνίδι δεν ξεκίνησε: το αίτημα διαχειριστή απορρίφθηκε."),
        _ => L10n.T("Something went wrong. Try again.", "Κάτι πήγε στραβά. Δοκιμάστε ξανά."),
    };

    private static string With(string preposition, string? detail) => detail == null ? "" : preposition + detail;
}
