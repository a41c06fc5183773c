/*
 * Value-compared record tying a metric id to a file's id, name and MIME type.
 */
namespace Zalralix.Porters;

public sealed record PorterTableFile(
	string MetricId,
	string FileId,
	string Name,
	string MimeType);
