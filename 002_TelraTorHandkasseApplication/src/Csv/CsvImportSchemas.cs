/*
 * Define which columns a member or article CSV import knows, each with a key, a display name, a
 * required flag and alternative header names. Header names in German and English are listed side
 * by side, including spelling variants such as "Groesse" and "Größe", and often the display name
 * itself. Both lists are built once in static initializers and shared by every caller.
 */
namespace TelraTor.Handkasse.Application.Csv;

public static class CsvImportSchemas
{
    /// <summary>
    /// Any target other than Members gets the article fields.
    /// </summary>
    public static IReadOnlyList<CsvFieldDefinition> For(CsvImportTarget target)
    {
        return target == CsvImportTarget.Members
            ? MemberFields
            : ArticleFields;
    }

    /// <summary>
    /// Only first and last name are required; a member number is optional.
    /// </summary>
    public static IReadOnlyList<CsvFieldDefinition> MemberFields { get; } =
    [
        Field("MemberNumber", "Mitgliedsnummer", false, "Mitgliedsnummer", "MitgliedNr", "MitgliedsNr", "MemberNumber", "Nummer"),
        Field("FirstName", "Vorname", true, "Vorname", "FirstName", "First Name"),
        Field("LastName", "Nachname", true, "Nachname", "LastName", "Last Name"),
        Field("Email", "E-Mail", false, "E-Mail", "Email", "E Mail", "Mail"),
        Field("PayPalEmail", "PayPal-E-Mail", false, "PayPal", "PayPalEmail", "PayPal-E-Mail", "Paypal Mail"),
        Field("IsActive", "Aktiv", false, "Aktiv", "IsActive", "Active"),
        Field("ExternalSource", "Externe Quelle", false, "ExternalSource", "ExterneQuelle", "Quelle", "System"),
        Field("ExternalMemberId", "Externe Mitglieds-ID", false, "ExternalMemberId", "ExternalId", "ExterneID", "ExterneMitgliedsID")
    ];

    /// <summary>
    /// Code, name and gross price are required; the remaining columns are optional.
    /// </summary>
    public static IReadOnlyList<CsvFieldDefinition> ArticleFields { get; } =
    [
        Field("Code", "Artikelnummer", true, "Artikelnummer", "ArtikelNr", "ArticleNumber", "Code", "SKU"),
        Field("Name", "Bezeichnung", true, "Bezeichnung", "Artikel", "Artikelname", "Name", "Description"),
        Field("Category", "Kategorie", false, "Kategorie", "Category", "Warengruppe"),
        Field("Variant", "Variante", false, "Variante", "Variant", "Ausführung", "Groesse", "Größe"),
        Field("Unit", "Einheit", false, "Einheit", "Unit", "Mengeneinheit"),
        Field("GrossPrice", "Verkaufspreis", true, "Preis", "Verkaufspreis", "GrossPrice", "Bruttopreis", "Brutto"),
        Field("IsActive", "Aktiv", false, "Aktiv", "IsActive", "Active")
    ];

    /// <summary>
    /// The params array takes the trailing names as aliases in the order written.
    /// </summary>
    private static CsvFieldDefinition Field(
        string key,
        string displayName,
        bool required,
        params string[] aliases)
    {
        return new CsvFieldDefinition(key, displayName, required, aliases);
    }
}
