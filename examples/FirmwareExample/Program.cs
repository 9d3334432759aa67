/*
 * Command-line tool with two modes. merge loads an original image, adds each LABEL=PATH result to
 * one BatchFirmwareMerger in argument order, writes the merged image, and prints the overall
 * counts, the per-label losses and the per-label effective changes. oil checks a result image
 * against its original through Edc17c69OilRecords.TryValidateResult. Exit code 0 means success, 1
 * means a failed check or a caught error, and 2 means malformed arguments.
 */
using BraneVik;
using DravaZa;

// merge ORIGINAL OUTPUT LABEL=RESULT...   |   oil ORIGINAL RESULT
try
{
    // The list pattern needs at least one result after the two paths, so a bare merge falls
    // through to Usage.
    if (args is ["merge", var original, var output, .. var solutions] && solutions.Length > 0)
    {
        var merger = new BatchFirmwareMerger(File.ReadAllBytes(original));
        var labels = new List<string>();
        foreach (string solution in solutions)
        {
            // Splits at the first '=' only, so a path may itself contain '='. An argument with no
            // '=' stops with usage before any output file is written.
            string[] parts = solution.Split('=', 2);
            if (parts.Length != 2) return Usage();
            merger.Add(parts[0], File.ReadAllBytes(parts[1]));
            labels.Add(parts[0]);
        }
        File.WriteAllBytes(output, merger.GetBytes());
        Console.WriteLine($"Byte modificati: {merger.ChangedBytes}");
        Console.WriteLine($"Byte risolti per priorita': {merger.PriorityResolvedBytes}");
        foreach (var resolution in merger.PriorityResolutions)
            Console.Write($"{resolution.Label}: {resolution.LostBytes} byte persi\n{resolution.SampleLines}");
        foreach (string label in labels)
            Console.WriteLine($"{label}: {merger.GetEffectiveChangedBytes(label)} byte effettivi");
        return 0;
    }
    if (args is ["oil", var eeprom, var result])
    {
        bool valid = Edc17c69OilRecords.TryValidateResult(
            File.ReadAllBytes(eeprom), File.ReadAllBytes(result), out int target, out int changed);
        Console.WriteLine(valid ? "Reset olio EDC17C69 valido." : "Reset olio EDC17C69 non valido.");
        Console.WriteLine($"Byte previsti: {target}, byte modificati: {changed}");
        return valid ? 0 : 1;
    }
}
catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
{
    // Only these four exception types are turned into their message and exit code 1. Any other
    // exception escapes uncaught.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
return Usage();

// Exit code 2 keeps bad usage apart from a failed operation, which returns 1.
static int Usage()
{
    Console.Error.WriteLine("Uso: merge ORIGINALE USCITA ETICHETTA=RISULTATO...\n     oil ORIGINALE RISULTATO");
    return 2;
}
