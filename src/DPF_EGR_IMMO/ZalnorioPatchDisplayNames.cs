using System.Text.RegularExpressions;
using System.IO;

namespace DPF_EGR_IMMO
{
    /// <summary>
    /// Formatta il nome del patch per l'interfaccia (solo display):
    /// "TUNING_V2.hex" -&gt; "T2.hex", "MTX_V2.hex" -&gt; "M2.hex",
    /// altrimenti toglie solo MTX/TUNING.
    /// </summary>
    public static class ZalnorioPatchDisplayNames
    {
        /// <summary>
        /// Normalizza il nome file per la UI: varianti M/T per MTX/TUNING,
        /// rimuove "SOLUTION" (case-insensitive), pulisce duplicati di separatori.
        /// Il nome su disco non viene modificato.
        /// </summary>
        public static string Format(string original)
        {
            // Null or blank input gives an empty string, not "PATCH".
            if (string.IsNullOrWhiteSpace(original))
                return string.Empty;

            // Backslashes become '/' so Windows-style folders are stripped even where '\' is not a
            // path separator.
            var name = Path.GetFileName(original.Trim().Replace('\\', '/'));
            var ext = Path.GetExtension(name);
            var core = Path.GetFileNameWithoutExtension(name);

            // Flags are read before the replacements remove the words, so the bare-V fallback
            // below still knows which letter to use.
            var isMtx = Regex.IsMatch(core, "MTX", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var isTuning = Regex.IsMatch(core, "TUNING", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Rimuovi la parola SOLUTION.
            core = Regex.Replace(core, "SOLUTION", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Example: "MTX_V2" -> "M2", "TUNING - V 3" -> "T3".
            core = Regex.Replace(core, @"MTX[\s_-]*V[\s_-]*(?<n>\d+)", "M${n}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            core = Regex.Replace(core, @"TUNING[\s_-]*V[\s_-]*(?<n>\d+)", "T${n}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Only the first standalone V-number is changed, e.g. "MTX_FORD_V4" -> "MTX_FORD_M4",
            // which ends as "FORD_M4".
            if (isMtx && !Regex.IsMatch(core, @"M\d+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                core = new Regex(@"(?<![A-Za-z0-9])V(?<n>\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    .Replace(core, "M${n}", 1);
            else if (isTuning && !Regex.IsMatch(core, @"T\d+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                core = new Regex(@"(?<![A-Za-z0-9])V(?<n>\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    .Replace(core, "T${n}", 1);

            // Sopravvissuti (se M/T già presenti) o altri pattern: togli solo MTX e TUNING.
            core = Regex.Replace(core, "MTX|TUNING", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Pulizia finale duplicati
            core = Regex.Replace(core, @"\s{2,}", " ");
            core = Regex.Replace(core, @"_{2,}", "_");
            core = Regex.Replace(core, @"-{2,}", "-");
            // A separator with spaces on both sides collapses: "A _ B" -> "A_B".
            core = Regex.Replace(core, @"\s+([_-])\s+", "$1");
            core = core.Trim(' ', '_', '-');

            // An emptied core, e.g. "SOLUTION.hex", becomes "PATCH.hex".
            return (core.Length == 0 ? "PATCH" : core) + ext;
        }
    }
}
