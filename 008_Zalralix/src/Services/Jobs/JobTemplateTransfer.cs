using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs;

/// <summary>
/// Moves one job template between databases as a single .json file. The
/// template references parts (and their images), reference tolerances and
/// files (the step pictures); the file carries all of them next to the
/// template, so none of the three has to be in place on the importing side.
///
/// The importing database decides what survives: a part or reference that is
/// already there keeps its data, and only what is missing is recreated. A
/// template with the same name is pushed aside as a copy.
/// </summary>
public sealed class JobTemplateTransfer
{
    private IJobService jobs;
    private IPartService parts;
    private IMeasurementService measurements;
    private IComparisonService comparisons;

    public JobTemplateTransfer(IJobService jobs, IPartService parts, IMeasurementService measurements, IComparisonService comparisons)
    {
        this.jobs = jobs;
        this.parts = parts;
        this.measurements = measurements;
        this.comparisons = comparisons;
    }

    public async Task<string> Export(JobTemplate template)
    {
        var fileParts = new List<JobTemplateFilePart>();
        foreach (var partId in PartIds(template))
        {
            var part = await this.parts.GetPart(partId);
            if (part == null) // the template outlived the part it named
            {
                continue;
            }
            // A part without an image file becomes an empty array, so the file gets no Base64 data
            // and no MIME type for it.
            var image = part.ImageFileId == null ? Array.Empty<byte>() : await this.measurements.LoadFile(part.ImageFileId);
            fileParts.Add(new JobTemplateFilePart
            {
                Part = part,
                ImageBase64 = image.Length == 0 ? null : Convert.ToBase64String(image),
                ImageMimeType = image.Length == 0 ? null : ImageMime.Sniff(image)
            });
        }

        var referenceIds = ReferenceIds(template);
        var references = new List<ReferenceTolerance>();
        foreach (var referenceId in referenceIds)
        {
            var reference = await this.comparisons.GetReference(referenceId);
            if (reference != null)
            {
                references.Add(reference);
            }
        }

        var images = new List<JobTemplateFileImage>();
        // A picture shared by several steps is exported once, because the IDs are made distinct.
        var fileIds = JobExportBuilder.Walk(template.Nodes).Select(node => node.ImageFileId).OfType<string>().Distinct();
        foreach (var fileId in fileIds)
        {
            var data = await this.measurements.LoadFile(fileId);
            if (data.Length > 0)
            {
                images.Add(new JobTemplateFileImage { FileId = fileId, ImageBase64 = Convert.ToBase64String(data), ImageMimeType = ImageMime.Sniff(data) });
            }
        }

        // Parts and references that could not be found are left out of the file, but the template
        // still names them.
        var file = new JobTemplateFile { Template = template, Parts = fileParts, References = references, Images = images };
        return file.Serialize();
    }

    /// <summary>
    /// Parts the template measures, duplicates out.
    /// </summary>
    public static List<string> PartIds(JobTemplate template) =>
        JobExportBuilder.Walk(template.Nodes).Select(node => node.PartId).OfType<string>().Distinct().ToList();

    /// <summary>
    /// Every reference a step can fall back on, default and every kind of
    /// rule included.
    /// </summary>
    public static List<string> ReferenceIds(JobTemplate template)
    {
        // The default reference may be null or empty; line 100 filters it out together with any
        // empty rule or step references.
        var ids = new List<string> { template.DefaultReferenceId };
        ids.AddRange(template.Rules.Select(rule => rule.ReferenceId));
        foreach (var node in JobExportBuilder.Walk(template.Nodes))
        {
            ids.Add(node.ReferenceId);
            ids.AddRange(node.Rules.Select(rule => rule.ReferenceId));
        }
        // Drops null and empty IDs and keeps only the first of each duplicate. For example,
        // default "A", rules "A" and "", and step "B" give ["A", "B"].
        return ids.OfType<string>().Where(id => id.Length > 0).Distinct().ToList();
    }

    public async Task<JobTemplate> Import(string json, string copySuffix)
    {
        // A null result from deserialization is turned into InvalidDataException, so callers get
        // one error for an unreadable file.
        var file = JobTemplateFile.Deserialize(json) ?? throw new InvalidDataException("The file is not a valid job template.");

        foreach (var filePart in file.Parts)
        {
            // A part with no identifier can never match an existing one, so it is always created.
            if (filePart.Part.Identifier != null && await this.parts.GetPart(filePart.Part.Identifier) != null)
            {
                continue; // the database's data wins over the recipe's
            }
            if (filePart.ImageBase64 != null)
            {
                // The image is stored first so the new file ID is set on the part before
                // CreatePart. A missing MIME type falls back to image/png.
                filePart.Part.ImageFileId = await this.parts.StoreImage(Convert.FromBase64String(filePart.ImageBase64), filePart.ImageMimeType ?? "image/png");
            }
            await this.parts.CreatePart(filePart.Part);
        }

        // References follow the same rule as parts: an existing identifier keeps the database's
        // version, and one without an identifier is always created.
        foreach (var reference in file.References)
        {
            if (reference.Identifier != null && await this.comparisons.GetReference(reference.Identifier) != null)
            {
                continue;
            }
            await this.comparisons.CreateReference(reference);
        }

        // Maps each picture ID in the file to the ID it got in this database. If the file lists
        // the same FileId twice, the later entry wins.
        var imageIds = new Dictionary<string, string>();
        foreach (var image in file.Images)
        {
            imageIds[image.FileId] = await this.parts.StoreImage(Convert.FromBase64String(image.ImageBase64), image.ImageMimeType ?? "image/png");
        }

        var template = file.Template;
        foreach (var node in JobExportBuilder.Walk(template.Nodes))
        {
            // Steps whose picture was not carried in the file keep their old ID unchanged.
            if (node.ImageFileId != null && imageIds.TryGetValue(node.ImageFileId, out var newFileId))
            {
                node.ImageFileId = newFileId;
            }
        }

        // Re-exported or copied files carry their identifier along.
        if (template.Identifier != null && await this.jobs.GetTemplate(template.Identifier) != null)
        {
            // Clearing the identifier keeps the import from landing on the template that already
            // holds it.
            template.Identifier = null;
        }
        var existingNames = (await this.jobs.GetTemplates()).Select(existing => existing.Name).ToList();
        // Names are compared without regard to case, so "Inspection" clashes with "inspection".
        // The whole name list is passed along so the new name can avoid every existing one.
        if (existingNames.Contains(template.Name, StringComparer.OrdinalIgnoreCase))
        {
            template.Name = JobTemplateNames.Unique(template.Name, copySuffix, existingNames);
        }
        return await this.jobs.CreateTemplate(template);
    }
}
