/*
 * Carries one knowledge-base article as a flat set of settable properties, with the attribute
 * asking for a generated data-reader mapper to fill it from query rows. Tags and attachments hang
 * off it as collections, and TagString builds a display string from the tags.
 */
namespace HelpDesk.BusinessLayer;

[MapDataReader.GenerateDataReaderMapper]
public class KBArticle
{
    public int            ArticleId           { get; set; }
    public string?        Subject             { get; set; }
    public string?        Body                { get; set; }
    public bool           ForTechsOnly        { get; set; }
    public int            CategoryID          { get; set; }
    public string?        CategoryName        { get; set; }
    public string?        NameWithSection     { get; set; }
    public string?        CategoryNotes       { get; set; }
    /// <summary>
    /// Built on each read, so tags "vpn" and "email" give "vpn, email" and an empty list gives an
    /// empty string.
    /// </summary>
    public string         TagString           => string.Join(", ", this.Tags.Select(t => t.Name));
    public string?        UrlId               { get; set; }
    public DateTime?      DateCreated         { get; set; }
    public DateTime?      LastUpdated         { get; set; }
    public int?           CreatedByUserID     { get; set; }
    public int?           LastUpdatedByUserID { get; set; }
    public int?           SectionID           { get; set; }
    public string?        SectionName         { get; set; }
    public int            InstanceID          { get; set; }
    public string?        Url                 { get; set; }
    /// <summary>
    /// Starts as null despite its type, so it must be assigned before TagString is read.
    /// </summary>
    public List<Tag>      Tags                { get; set; } = null!;
    /// <summary>
    /// Defaults to an empty sequence, so it can be enumerated without being assigned.
    /// </summary>
    public IEnumerable<FileAttachment> Attachments { get; set; } = Enumerable.Empty<FileAttachment>();
}
