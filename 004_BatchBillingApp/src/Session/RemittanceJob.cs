using System.Globalization;
using System.Text;
using BatchBilling.Remit.Convert;
using BatchBilling.Remit.Report;

namespace BatchBilling.App.Session;

/// <summary>
/// A remittance advice under preview. Unlike a batch, these tools have no add-only semantics and no
/// confirmation step: they read, they write a new file, and that file is the whole outcome. So this
/// class is not a mutable session the way <see cref="BatchSession"/> is; it is a single operation
/// against a stance.
/// </summary>
public sealed class RemittanceItem
{
    public RemittanceItem(string path) => Path = path;

    public string Kind { get; set; } = string.Empty;
    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public RemittanceState State { get; set; }
    public string Workbook { get; set; }
    public string Problem { get; set; }
}

/// <summary>What a run produced, gathered across its input files.</summary>
public sealed record RemittanceOutcome(
    BatchBilling.Remit.Findings.RunStatus Status,
    System.Collections.Generic.IReadOnlyList<string> Reasons,
    System.Collections.Generic.IReadOnlyList<BatchBilling.Remit.Findings.Finding> Findings,
    string Workbook);

/// <summary>
/// The whole of a remittance activity: work out what each file is, read it, convert it, and write one
/// workbook the user can download. Kept separate from the host only because it is the testable part;
/// a browser holds no paths, so the storage lives behind here and never above it.
/// </summary>
public static class RemittanceJob
{
    /// <summary>Where the outputs go, under the user's output folder.</summary>
    public const string FolderName = "Remittances";

    public const string X12Kind = "X12 835";
    public const string PdfKind = "MHCP RA PDF";

    /// <summary>
    /// Work out which kind of file this is by looking at it, because the name cannot tell you and the
    /// user should not have to say. Returns an empty string when it is neither.
    /// </summary>
    public static string Sniff(string path)
    {
        try
        {
            using var stream = System.IO.File.OpenRead(path);
            var head = new byte[4096];
            var read = stream.Read(head, 0, head.Length);
            // Only the first 4096 bytes are decoded, and a leading byte-order mark or whitespace
            // is stripped so a padded file still shows its signature.
            var text = Encoding.UTF8.GetString(head, 0, read).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');

            if (text.StartsWith("%PDF", StringComparison.Ordinal))
            {
                return PdfKind;
            }

            // An envelope is the fixed-width ISA record; requiring the length keeps a file that merely
            // starts with those letters from being taken for one.
            return text.StartsWith("ISA", StringComparison.Ordinal) && text.Length > 105 ? X12Kind : string.Empty;
        }
        catch (System.IO.IOException)
        {
            return string.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    public static RemittanceOutcome Run(
        System.Collections.Generic.IReadOnlyList<RemittanceItem> items,
        string outputFolder,
        string version,
        System.DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Read each file on its own. One that will not read is marked failed and the rest still go
        // through: a single bad attachment in a stack is a thing we say so about, not a reason to lose
        // the other seven.
        var eobs = new System.Collections.Generic.List<(RemittanceItem, RemittanceInput)>();
        var pdfs = new System.Collections.Generic.List<(RemittanceItem, MhcpInput)>();

        foreach (var item in items)
        {
            item.Kind = Sniff(item.Path);
            if (item.Kind.Length == 0)
            {
                item.State = RemittanceState.Failed;
                item.Problem = "This does not look like a remittance advice.";
                continue;
            }

            try
            {
                if (item.Kind == X12Kind)
                {
                    // The whole X12 file is read as text in one go, so a very large file sits
                    // fully in memory before conversion.
                    eobs.Add((item, new RemittanceInput(item.Name, System.IO.File.ReadAllText(item.Path))));
                }
                else
                {
                    // The stream is disposed once this branch ends, so PdfPages.Read must finish
                    // with it before returning.
                    using var stream = System.IO.File.OpenRead(item.Path);
                    pdfs.Add((item, new MhcpInput(item.Name, PdfPages.Read(stream))));
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                item.State = RemittanceState.Failed;
                item.Problem = "The file could not be read. It may be open in another program.";
            }
            catch (Exception)
            {
                item.State = RemittanceState.Failed;
                item.Problem = "This file could not be read as a PDF. It may be damaged.";
            }
        }

        // Every file failed, so no folder is created and no workbook is written; the outcome
        // carries a null workbook.
        if (eobs.Count == 0 && pdfs.Count == 0)
        {
            return new RemittanceOutcome(
                BatchBilling.Remit.Findings.RunStatus.Failed,
                new[] { "nothing could be read" },
                System.Array.Empty<BatchBilling.Remit.Findings.Finding>(),
                null);
        }

        var folder = System.IO.Path.Combine(outputFolder, FolderName);
        System.IO.Directory.CreateDirectory(folder);

        var statuses = new System.Collections.Generic.List<BatchBilling.Remit.Findings.RunStatus>();
        var reasons = new System.Collections.Generic.List<string>();
        var findings = new System.Collections.Generic.List<BatchBilling.Remit.Findings.Finding>();
        string workbook = null;
        // A kind suffix is only needed when both converters write into the same folder in one run.
        var mixed = eobs.Count > 0 && pdfs.Count > 0;

        if (eobs.Count > 0)
        {
            var inputs = eobs.Select(p => p.Item2).ToList();
            // The X12 converter is called with false as its second argument on every run.
            var result = RemittanceConverter.Convert(inputs, false);
            var path = System.IO.Path.Combine(
                folder,
                WorkbookName(inputs.Select(i => i.Name).ToList(), now, mixed ? "835" : null));

            // File.Create overwrites an existing workbook of the same name, so converting the same
            // single input twice replaces the earlier output.
            using (var stream = System.IO.File.Create(path))
            {
                RemittanceWorkbook.Write(stream, result, inputs.Select(i => i.Name).ToList(), now, version);
            }

            // Every file of this kind gets the same state and workbook, since the converter
            // reports one status for the whole group.
            Record(eobs.Select(p => p.Item1), result.Status, path);
            statuses.Add(result.Status);
            reasons.AddRange(result.Reasons);
            findings.AddRange(result.Findings.Items);
            workbook = path;
        }

        if (pdfs.Count > 0)
        {
            var inputs = pdfs.Select(p => p.Item2).ToList();
            var result = MhcpConverter.Convert(inputs);
            var path = System.IO.Path.Combine(
                folder,
                WorkbookName(inputs.Select(i => i.Name).ToList(), now, mixed ? "MHCP" : null));

            using (var stream = System.IO.File.Create(path))
            {
                RemittanceWorkbook.Write(stream, result, inputs.Select(i => i.Name).ToList(), now, version);
            }

            Record(pdfs.Select(p => p.Item1), result.Status, path);
            statuses.Add(result.Status);
            reasons.AddRange(result.Reasons);
            findings.AddRange(result.Findings.Items);
            // When both kinds ran the headline is the X12's one; otherwise it is this one's.
            workbook ??= path;
        }

        // The overall status is the worst of the groups that ran, so one flagged group outweighs a
        // clean one.
        return new RemittanceOutcome(BatchBilling.Remit.Findings.RunStatuses.Worst(statuses), reasons, findings, workbook);
    }

    private static void Record(System.Collections.Generic.IEnumerable<RemittanceItem> items, BatchBilling.Remit.Findings.RunStatus status, string workbook)
    {
        foreach (var item in items)
        {
            // Any status other than Clean, Blocked included, marks the file as Flagged rather than
            // Parsed.
            item.State = status == BatchBilling.Remit.Findings.RunStatus.Pass ? RemittanceState.Parsed : RemittanceState.Flagged;
            item.Workbook = workbook;
        }
    }

    /// <summary>
    /// The workbook to offer: the input's own name when there is one, because that is how the user
    /// will find it later. Several inputs have no single name, so they get a stamp instead, and a kind
    /// is added only when the two converters ran together, so the two outputs of one drop don't take
    /// the same name.
    /// </summary>
    public static string WorkbookName(System.Collections.Generic.IReadOnlyList<string> inputNames, System.DateTimeOffset now, string kind = null)
    {
        // With several inputs the stem is minute-resolution, so two multi-file runs in the same
        // minute produce the same name and the later one overwrites the earlier.
        var stem = inputNames.Count == 1
            ? System.IO.Path.GetFileNameWithoutExtension(inputNames[0])
            : $"Remittances {now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)}";

        // For example, "jan.835" alone gives "jan.xlsx", and in a mixed run gives "jan
        // (835).xlsx".
        return kind is null ? $"{stem}.xlsx" : $"{stem} ({kind}).xlsx";
    }
}
