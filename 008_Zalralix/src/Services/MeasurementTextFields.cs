namespace Zalralix.Services;

/// <summary>The name and the comment of a measurement, and the CSV column headers that carry them.</summary>
public static class MeasurementTextFields {
    public const string Name = "Meta_Name";
    public const string Comments = "Meta_Comments";

    /// <summary>Whether the field is one of the two a user may edit: the name or the comment.</summary>
    public static bool IsEditable(string? field) => field == Name || field == Comments;

    /// <summary>
    /// Each list also holds its own field constant, so a header written back out is recognised
    /// again.
    /// </summary>
    private static readonly string[] NameHeaders = [
        "Name", Name,
        "Ad", "Naam", "Nazwa", "Nom", "Nombre", "Nome", "Název", "名前", "名称", "이름"];
    private static readonly string[] CommentHeaders = [
        "Comment", "Comments", "Kommentar", "Kommentare", Comments,
        "Comentarios", "Comentários", "Commentaires", "Commenti", "Komentarze", "Komentáře",
        "Opmerkingen", "Yorumlar", "Comentario", "Comentário", "Commentaire", "Commento",
        "Komentarz", "Komentář", "Opmerking", "Yorum", "コメント", "备注", "코멘트"];

    /// <summary>
    /// The field a CSV column carries, or <c>null</c> when the header names neither.
    /// Headers are compared trimmed and without regard to case.
    /// </summary>
    public static string? OfCsvColumn(string header) {
        string trimmed = header.Trim();
        // Names are tried before comments; a header in both lists would read as a name.
        if (NameHeaders.Any(candidate => string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))) return Name;
        if (CommentHeaders.Any(candidate => string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))) return Comments;
        return null;
    }

    /// <summary>
    /// How much of what is typed is kept: a name is flattened onto a single line and trimmed,
    /// a comment keeps its lines and loses its trailing white space. Nothing left becomes <c>null</c>.
    /// </summary>
    public static string? Clean(string? field, string? value) {
        if (value is null) return null;
        // Only the name is forced onto one line. A null or unknown field is cleaned as a comment,
        // with line endings unified to "\n" and leading white space kept.
        string text = field == Name
            ? value.ReplaceLineEndings(" ").Trim()
            : value.ReplaceLineEndings("\n").TrimEnd();
        return text.Length == 0 ? null : text;
    }
}
