/*
 * Builds the back-office help catalogue as an in-memory list of German help topics, each made of
 * sections that carry a heading, body text, optional bullet items and an optional note.
 * CreateTopics assembles the whole list in one collection expression. Each entry uses the private
 * shorthands: T builds a topic and S or SN build its sections, so every entry reads as positional
 * arguments. Nothing is cached or shared between calls, so each call builds new topic and section
 * objects. The list keeps exactly the order in which the entries are written.
 */
namespace TelraTor.Handkasse.Backoffice.Help;

/// <summary>
/// Holds no state. CreateTopics is the only public member. The factory helpers are private, so
/// callers receive only finished HelpTopic and HelpSection values.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// Topic ids are lower-case slugs and are distinct within the list. Category strings recur in
    /// topics that are not next to each other: for example, "Administration" is used by users,
    /// backup, deployment, settings and updates, so list order does not keep categories together.
    /// Target module strings are not unique either. "Übersicht" belongs to quickstart, dashboard
    /// and workflows, "Mitglieder" to members and member-csv, and "Artikel &amp; Preise" to
    /// articles and inventory, while webfrontend, 2fa, security, updates and ui pass null. Keywords
    /// are one space-separated lower-case string per topic. To add a topic, add one more T(...)
    /// element at the position where it should appear.
    /// </summary>
    public static IReadOnlyList<HelpTopic> CreateTopics() =>
    [
        T(
            "quickstart",
            "Einstieg",
            "Schnellstart",
            "Die wichtigsten Schritte von der ersten Verbindung bis zum ersten bezahlten Verkauf.",
            "start erste schritte einrichtung workflow verkaufen bezahlen",
            "Übersicht",
            S(
                "1. Web-API verbinden",
                "Das Backoffice verwaltet die Stammdaten über die TelraTor.Handkasse Web-API. Ohne erreichbare und autorisierte API bleiben die fachlichen Module gesperrt.",
                "Bei einer Neuinstallation zuerst den Deployment-Wizard verwenden.",
                "Bei einer bestehenden Installation unter Einstellungen die Basisadresse und das API-Token hinterlegen.",
                "Auf der Übersicht muss der Web-API-Status als verbunden erscheinen."),
            S(
                "2. Stammdaten vorbereiten",
                "Für den laufenden Betrieb werden mindestens Mitglieder sowie Artikel mit einer Variante und einem Preis benötigt.",
                "Mitglieder einzeln pflegen oder aus CSV importieren.",
                "Artikel anlegen, Variante hinzufügen und einen Preisstand speichern.",
                "Optional die Bestandsführung aktivieren und einen Anfangsbestand erfassen."),
            S(
                "3. Verkauf und Zahlung",
                "Ein Verkauf dokumentiert die Ausgabe eines Artikels. Die Zahlung ist ein eigener Vorgang und kann anschließend dem offenen Verkauf zugeordnet werden.",
                "Verkauf anlegen und Mitglied, Variante, Menge und Verkaufsdatum wählen.",
                "Zahlung anlegen und den offenen Verkauf auswählen.",
                "TelraTor.Handkasse berechnet den Status Offen, Teilbezahlt oder Bezahlt automatisch."),
            SN(
                "Empfohlene Arbeitsteilung",
                "Das Backoffice ist für Pflege, Kontrolle und Korrekturen gedacht. Das Web-Frontend eignet sich für die schnelle operative Erfassung bei Ausgabe und Zahlung.",
                "Stammdaten möglichst zentral im Backoffice pflegen; Verkäufe und Zahlungen können sowohl im Web als auch im Backoffice erfasst werden.")),

        T(
            "dashboard",
            "Einstieg",
            "Übersicht und Systemstatus",
            "Bedeutung der Kacheln, Kennzahlen und des Deployment-Status.",
            "dashboard kacheln status web api deployment offen umsatz zahlungen",
            "Übersicht",
            S(
                "Kacheln",
                "Die Kacheln dienen gleichzeitig als Statusanzeige und als direkter Absprung in das zugehörige Modul.",
                "Mitglieder und Artikel zeigen den aktuellen Datenbestand.",
                "Offene Verkäufe zeigen noch nicht vollständig ausgeglichene Vorgänge.",
                "Zahlungen zeigen die erfassten Zahlungseingänge.",
                "Deployment zeigt, ob Webanwendung und Datenbankschema zum Backoffice passen."),
            S(
                "Deployment-Status",
                "Der Status wird aus der erreichbaren Webversion und der gemeldeten Schema-Version ermittelt.",
                "Aktuell: kein Deployment erforderlich.",
                "Web-Update erforderlich: Webdateien sind älter als die benötigte API-Version.",
                "DB-Update erforderlich: die Webanwendung benötigt ein neueres Datenbankschema.",
                "Prüfung nicht möglich: URL, Netzwerk, Setup oder API-Autorisierung kontrollieren."),
            S("Aktualität der Kennzahlen", "Kennzahlen werden beim Aktivieren bzw. nach erfolgreichem Verbindungscheck aktualisiert. Nach größeren Änderungen kann das jeweilige Modul zusätzlich über Aktualisieren neu geladen werden.")),

        T(
            "members",
            "Stammdaten",
            "Mitglieder verwalten",
            "Mitglied anlegen, bearbeiten, suchen, löschen und Dubletten sicher behandeln.",
            "mitglied mitgliedsnummer externe id email paypal dublette suchen löschen",
            "Mitglieder",
            S(
                "Mitgliedsdaten",
                "Ein Mitglied ist die fachliche Person, der Verkäufe und Zahlungen zugeordnet werden. Ein Web-Benutzer ist davon getrennt.",
                "Mitgliedsnummer: vereinsinterne Nummer; beim CSV-Import kann sie automatisch vergeben werden.",
                "Externe ID: optionale Kennung aus einem führenden Vereins- oder Fremdsystem.",
                "E-Mail: dient unter anderem als Such- und Zuordnungsmerkmal.",
                "PayPal-E-Mail: kann die automatische Zuordnung von PayPal-Zahlungen verbessern.",
                "Inaktive Mitglieder bleiben historisch erhalten, stehen aber für neue Vorgänge nur eingeschränkt zur Verfügung."),
            S(
                "Suche und Bearbeitung",
                "Die Suche berücksichtigt Mitgliedsnummer, externe ID, Name und E-Mail. Bearbeiten kann über den Icon-Button erfolgen.",
                "Vor dem Löschen prüfen, ob historische Verkäufe oder Zahlungen existieren.",
                "Für Korrekturen an einem bestehenden Mitglied immer Bearbeiten statt Neu verwenden."),
            SN(
                "Dubletten prüfen",
                "Die Dublettenprüfung sucht bewusst nur sehr sichere Kandidaten und führt Bewegungsdaten auf den erhaltenen Datensatz um.",
                "Bei Familien mit gemeinsam genutzter E-Mail-Adresse nicht allein aufgrund der E-Mail zusammenführen. Name und weitere Merkmale prüfen.")),

        T(
            "member-csv",
            "Stammdaten",
            "Mitglieder per CSV importieren",
            "Spaltennamen, automatische Mitgliedsnummern, Upsert und Konfliktbehandlung.",
            "csv mitglieder import header spalten alias upsert nummer automatisch email",
            "Mitglieder",
            S(
                "Erkannte Spalten",
                "Der Import akzeptiert übliche deutsche und englische Spaltennamen und ist nicht von einer festen Spaltenreihenfolge abhängig.",
                "Beispiele: Mitglieds-Nr., MitgliedNr, MemberNumber.",
                "Vorname / FirstName und Nachname / Name / LastName.",
                "E-Mail / Mail, PayPal-E-Mail, Externe ID, Status, Bemerkung / Notiz."),
            S(
                "Zuordnung zu vorhandenen Mitgliedern",
                "Der Import arbeitet als Upsert. Vorhandene Datensätze werden bevorzugt aktualisiert statt erneut angelegt.",
                "Zuerst wird die Mitgliedsnummer geprüft.",
                "Danach eine externe ID.",
                "Danach Vorname + Nachname + E-Mail.",
                "Eine E-Mail allein wird nur verwendet, wenn sie eindeutig genau einem Mitglied gehört."),
            S(
                "Automatische Nummerierung",
                "Fehlt eine Mitgliedsnummer, vergibt der Import eine neue fortlaufende Nummer. Bereits vorhandene und im CSV explizit genannte Nummern werden dabei berücksichtigt."),
            SN(
                "Vor einem großen Import",
                "Bei produktiven Daten empfiehlt sich unmittelbar vorher eine Datensicherung.",
                "Nach dem Import die Zusammenfassung für Neu, Aktualisiert, Übersprungen und Fehler prüfen. Einen identischen Import testweise erneut auszuführen sollte keine neuen Dubletten erzeugen.")),

        T(
            "articles",
            "Stammdaten",
            "Artikel, Varianten und Preise",
            "Zusammenspiel von Artikelstamm, Varianten, Preisständen, SKU und Aktivstatus.",
            "artikel variante preis preishistorie sku gültig ab aktiv",
            "Artikel & Preise",
            S(
                "Artikel und Variante",
                "Der Artikel ist die übergeordnete Produktbezeichnung. Verkaufbar ist eine konkrete Variante.",
                "Beispiel Artikel: Oliver APEX 85.",
                "Beispiel Variante: Grün – Ballrolle 12 Stück.",
                "Ein Artikel kann eine oder mehrere Varianten besitzen."),
            S(
                "Preisstände",
                "Preise werden historisiert. Dadurch kann TelraTor.Handkasse bei rückdatierten Verkäufen den zum Verkaufsdatum passenden Preis bestimmen.",
                "Liegt das Verkaufsdatum vor dem allerersten Preisstand, gilt dessen Preis als Anfangspreis. Echte Lücken zwischen vorhandenen Preisperioden werden nicht automatisch überbrückt.",
                "Bestehenden Preis bearbeiten: den aktuell ausgewählten Preisstand korrigieren.",
                "Neuer Preisstand: einen Preiswechsel ab einem neuen Gültig-ab-Datum dokumentieren.",
                "Die Preishistorie zeigt die zeitliche Folge der Preisstände."),
            S(
                "SKU (optional)",
                "SKU steht für Stock Keeping Unit. Sie ist eine eindeutige technische Kennung einer Variante und vor allem für CSV-Abgleich oder externe Systeme hilfreich.",
                "Für einen normalen Handkassenverkauf muss keine SKU gepflegt werden.",
                "Wenn SKUs verwendet werden, sollten sie eindeutig und dauerhaft stabil sein."),
            S(
                "Priorität",
                "Die Artikelpriorität steuert die Reihenfolge in den Verkaufsauswahlen.",
                "Hoch: häufig oder besonders wichtig; erscheint zuerst.",
                "Mittel: normale Standardsortierung und Vorgabe für vorhandene Artikel.",
                "Niedrig: selten benötigte Artikel; erscheint zuletzt."),
            SN(
                "Aktivstatus",
                "Inaktive Artikel oder Varianten bleiben für historische Auswertungen erhalten, sollen aber nicht mehr für neue Verkäufe angeboten werden.",
                "Varianten ohne Verkäufe oder Lager-/Inventurbewegungen können über das Papierkorb-Symbol gelöscht werden. Sobald historische Daten vorhanden sind, bietet TelraTor.Handkasse stattdessen das Deaktivieren an.",
                "Stammdaten mit Historie besser deaktivieren als löschen.")),

        T(
            "inventory",
            "Stammdaten",
            "Bestandsführung und Inventur",
            "Bestand aktivieren, Anfangsbestand erfassen und Differenzen nachvollziehbar dokumentieren.",
            "bestand lager inventur ist buchbestand mindestbestand warnschwelle bewegung",
            "Artikel & Preise",
            S(
                "Bestand führen",
                "Die Checkbox Bestand führen aktiviert die Lagerlogik für die Variante. Verkäufe reduzieren dann den Bestand automatisch.",
                "Bei einer vorhandenen Variante kann nach dem Aktivieren direkt Bestand erfassen verwendet werden.",
                "Bei einer neu angelegten Variante muss die Variante zunächst existieren, bevor eine Lagerbewegung gespeichert werden kann."),
            S(
                "Ist-Bestand erfassen",
                "Eine Bestandsaufnahme überschreibt nicht einfach eine Zahl. TelraTor.Handkasse erzeugt eine Korrekturbewegung für die Differenz zwischen Buchbestand und gezähltem Ist-Bestand.",
                "Buchbestand 18, Ist-Bestand 25 ergibt eine Korrektur +7.",
                "Buchbestand 25, Ist-Bestand 22 ergibt eine Korrektur -3.",
                "Datum und Notiz dokumentieren, wann und warum gezählt bzw. korrigiert wurde."),
            S(
                "Mindestbestand",
                "Der Mindestbestand ist eine optionale Warnschwelle für Nachbestellungen. Er verändert den Bestand nicht.",
                "0 bedeutet, dass praktisch keine relevante Warnschwelle gesetzt ist.",
                "Sinnvoll ist ein Wert, bei dem eine Nachbestellung organisatorisch ausgelöst werden soll."),
            SN(
                "Erster Anfangsbestand",
                "Auch der Startbestand wird am besten über Bestand erfassen dokumentiert. So bleibt die Entstehung des Buchbestands nachvollziehbar.",
                "Nicht durch künstliche Verkäufe oder direkte Datenbankänderungen einen Anfangsbestand erzeugen.")),

        T(
            "sales",
            "Buchungen",
            "Verkäufe",
            "Verkäufe erfassen, suchen, filtern und nachträglich kontrolliert ändern.",
            "verkauf offen teilbezahlt bezahlt menge datum artikel mitglied bearbeiten löschen responsive",
            "Verkäufe",
            S(
                "Was ist ein Verkauf?",
                "Ein Verkauf dokumentiert, dass ein Mitglied einen Artikel bzw. eine Variante erhalten hat. Die Zahlung wird unabhängig davon erfasst.",
                "Mitglied wählen.",
                "Artikel / Variante und Menge wählen.",
                "Verkaufsdatum festlegen; für dieses Datum wird der passende Preisstand verwendet.",
                "Optional eine Notiz ergänzen."),
            S(
                "Status",
                "Der Status ergibt sich aus der Summe der zugeordneten Zahlungen.",
                "Offen: noch keine oder keine ausreichende Zahlung zugeordnet.",
                "Teilbezahlt: es wurde bereits ein Teilbetrag zugeordnet.",
                "Bezahlt: die Verkaufssumme ist vollständig ausgeglichen.",
                "Storniert: der Vorgang wurde fachlich aufgehoben, soweit der jeweilige Ablauf dies zulässt."),
            S(
                "Suche und Filter",
                "Die Suche umfasst Verkaufsnummer, Mitglied, Artikel und Notiz. Status und Jahr lassen sich über zwei eigene Auswahlfelder eingrenzen. Beim Öffnen ist das aktuelle Jahr ausgewählt."),
            SN(
                "Nachträglich bearbeiten",
                "Doppelklick oder Bearbeiten öffnet den Verkauf erneut. Änderungen an Variante oder Menge werden mit der Lagerbewegung abgeglichen.",
                "Bei bereits zugeordneten Zahlungen schützt TelraTor.Handkasse vor Änderungen, die bezahlte Beträge inkonsistent machen würden.",
                "Löschen ist nach einer Sicherheitsabfrage möglich. Besitzt der Verkauf Zahlungszuordnungen, müssen diese zuerst gelöscht oder neu zugeordnet werden.")),

        T(
            "payments",
            "Buchungen",
            "Zahlungen und Verkaufszuordnung",
            "Zahlung erfassen, einem Verkauf zuordnen und Status automatisch fortschreiben.",
            "zahlung bezahlen zuordnen verkauf bar paypal überweisung karte status anmerkung löschen",
            "Zahlungen",
            S(
                "Zahlung erfassen",
                "Eine Zahlung kann direkt einem noch offenen Verkauf zugeordnet werden. Wird ein Verkauf gewählt, werden Mitglied und offener Betrag vorgeschlagen.",
                "Zahlungsdatum und Zahlungsart dokumentieren den tatsächlichen Eingang.",
                "Externe Transaktions-ID eignet sich für PayPal oder andere externe Zahlungsquellen.",
                "Referenz / Verwendungszweck enthält zusätzliche Nachweise oder Banktexte.",
                "Die Anmerkung ist für interne Hinweise gedacht und wird in der Zahlungsübersicht angezeigt."),
            S(
                "Zuordnung zum Verkauf",
                "Die Zuordnung entscheidet darüber, welcher Verkauf als bezahlt gilt. Nach dem Speichern wird der Verkaufsstatus automatisch neu berechnet.",
                "Eine Teilzahlung führt zu Teilbezahlt.",
                "Die vollständige Summe führt zu Bezahlt.",
                "Eine Zahlung ohne Verkaufszuordnung bleibt ein eigenständiger Zahlungseingang und kann je nach fachlicher Logik als freie Zahlung bzw. Überschuss behandelt werden."),
            S(
                "Deutsche Statusanzeige",
                "Zahlungsstatus werden im Backoffice deutsch dargestellt, beispielsweise Gebucht, Offen, Storniert, Rückgebucht und Erstattet."),
            S(
                "Suche und Jahresauswahl",
                "Die Zahlungsübersicht kann nach Mitglied, Verkauf, Zahlungsart, Status und Anmerkung durchsucht werden. Die Jahresauswahl bezieht sich auf das Zahlungsdatum und startet mit dem aktuellen Jahr."),
            SN(
                "Korrekturen",
                "Doppelklick oder Bearbeiten erlaubt die nachträgliche Korrektur. Dabei werden Verkaufszuordnung, Verkaufsstatus, gegebenenfalls Spendenanteil und Bargeldbewegung konsistent neu aufgebaut.",
                "Beim Löschen werden dieselben abhängigen Daten bereinigt und betroffene Verkaufsstatus neu berechnet.",
                "Bei extern importierten Zahlungen die externe Transaktions-ID möglichst nicht verändern, da sie der Dublettenerkennung dient.")),

        T(
            "statistics",
            "Auswertung",
            "Verkaufsstatistik",
            "Jahreskennzahlen, Monatsverlauf, Top-Artikel, Top-Mitglieder und Zahlungsarten auswerten.",
            "statistik verkauf umsatz monat artikel mitglied zahlungsart offen durchschnitt",
            "Statistik",
            S(
                "Jahr und Kennzahlen",
                "Jahr auswählen und Statistik laden. Die Kennzahlen zeigen Anzahl, Verkaufsumsatz, Durchschnittswert, zugeordnet bezahlte und offene Beträge sowie die Zahl kaufender Mitglieder."),
            S(
                "Detailauswertungen",
                "Monatsverlauf zeigt Anzahl und Umsatz für alle zwölf Monate.",
                "Top-Artikel und Top-Mitglieder sind nach Umsatz sortiert.",
                "Zahlungsarten fasst gebuchte Bar-, Überweisungs-, PayPal-, Karten- und sonstige Zahlungen zusammen."),
            SN(
                "Abgrenzung",
                "Stornierte Verkäufe sowie stornierte, rückgebuchte oder erstattete Zahlungen werden nicht in die Summen eingerechnet.",
                "Der zugeordnet bezahlte Betrag bezieht sich auf Verkäufe des gewählten Jahres; die Zahlungsarten werden nach dem tatsächlichen Zahlungsdatum ausgewertet.")),

        T(
            "paypal",
            "Zahlungen",
            "PayPal-Transaktionen übernehmen",
            "PayPal Transaction Search laden, Zuordnungsvorschläge prüfen und Zahlungen importieren.",
            "paypal transaction search client id secret sandbox live zuordnung import",
            "PayPal",
            S(
                "Voraussetzung",
                "Unter Einstellungen → PayPal müssen Client-ID, Client-Secret und die richtige Umgebung hinterlegt sein. Danach Verbindung testen.",
                "Sandbox nur für PayPal-Testkonten verwenden.",
                "Live für das produktive PayPal-Konto verwenden.",
                "Das Client-Secret bleibt auf dem Webserver und wird nicht wieder im Klartext an das Backoffice übertragen."),
            S(
                "Transaktionen laden",
                "Zeitraum wählen und Transaktionen laden. Anschließend zeigt die Liste Zahlungseingänge, Zahler, E-Mail, Betrag, Zuordnungsvorschlag und Importstatus.",
                "Die PayPal-Suche ist auf begrenzte Zeiträume ausgelegt; große Zeiträume in Abschnitte aufteilen.",
                "Neueste PayPal-Transaktionen können mit Verzögerung in Transaction Search erscheinen."),
            S(
                "Automatische Zuordnung",
                "TelraTor.Handkasse versucht zuerst, eine Verkaufsnummer im PayPal-Text zu erkennen. Danach werden Mitglied/PayPal-E-Mail und passender offener Betrag berücksichtigt.",
                "Jeden Vorschlag vor der Übernahme kontrollieren.",
                "Falls nötig einen anderen offenen Verkauf manuell auswählen.",
                "Bereits importierte PayPal-Transaktions-IDs werden gegen erneute Übernahme geschützt."),
            SN(
                "Keine automatische Vollentscheidung",
                "Die Zuordnung ist absichtlich ein Vorschlag. Bei identischen Beträgen, Familien-E-Mail-Adressen oder unklaren Verwendungszwecken bleibt die fachliche Entscheidung beim Anwender.",
                "PayPal-Zahlungen nicht ein zweites Mal manuell erfassen, wenn sie bereits über das PayPal-Modul übernommen wurden.")),

        T(
            "users",
            "Administration",
            "Benutzer und Rollen",
            "Web-Zugänge, Rollen, Aktivstatus und Abgrenzung zu Mitgliedern.",
            "benutzer rolle admin kassenwart verkäufer mitglied login passwort api",
            "Benutzer",
            S(
                "Benutzer ist nicht Mitglied",
                "Ein Benutzer ist ein Zugang zum Web-Frontend. Ein Mitglied ist ein fachlicher Stammdatensatz. Beide Konzepte können miteinander verbunden sein, sind aber nicht identisch."),
            S(
                "Rollen",
                "Die Rolle steuert, welche Bereiche des Web-Frontends erreichbar sind.",
                "Admin: administrative Funktionen und Stammdaten.",
                "Kassenwart / Verkäufer: operative Verkaufs- und Zahlungsfunktionen entsprechend der serverseitigen Rechte.",
                "Mitglied: nur die dafür vorgesehenen eigenen Informationen, wenn der Zugang korrekt mit einem Mitglied verknüpft ist."),
            S(
                "Passwort und Aktivstatus",
                "Beim Anlegen ist ein Passwort erforderlich. Beim Bearbeiten bedeutet ein leeres Passwortfeld, dass das vorhandene Passwort beibehalten wird.",
                "Nicht mehr benötigte Zugänge bevorzugt deaktivieren, wenn historische Nachvollziehbarkeit wichtig ist.",
                "Die Spalte Letzte Anmeldung zeigt den letzten erfolgreichen Login im Web-Frontend; Noch nie kennzeichnet Zugänge ohne protokollierte Anmeldung."),
            SN(
                "API-Benutzer schützen",
                "Der Benutzer des aktuell verwendeten API-Tokens kann nicht versehentlich so geändert werden, dass das Backoffice sich selbst den Zugriff entzieht.",
                "Für technische API-Tokens nur die benötigten Rechte vergeben.")),

        T(
            "cash-management",
            "Kasse",
            "Kasse und Ausgaben führen",
            "Startbestand, Ausgaben, Einlagen, Entnahmen und Bankeinzahlungen direkt im Backoffice buchen.",
            "kasse ausgaben startbestand einlage entnahme bankeinzahlung beleg lieferant",
            "Kasse & Ausgaben",
            S(
                "Startbestand festlegen",
                "Den vorhandenen Bargeldbestand einmalig mit Betrag, Stichtag und optionaler Notiz erfassen.",
                "Der Startbestand kann je Abteilung nur einmal angelegt werden und erscheint anschließend im Kassenjournal."),
            S(
                "Ausgabe dokumentieren",
                "Art Ausgabe wählen und Betrag, Datum, Verwendungszweck, Kategorie sowie Lieferant oder Empfänger angeben.",
                "Eine Belegnummer und eine ergänzende Notiz erleichtern die spätere Prüfung, zum Beispiel beim Kauf neuer Ballrollen."),
            S(
                "Weitere Kassenbewegungen",
                "Einlagen erhöhen den Bargeldbestand. Entnahmen und Bankeinzahlungen vermindern ihn.",
                "Das Journal zeigt alle Bewegungen mit Erfasser und kann über die Datumsspalte chronologisch sortiert werden.",
                "Manuelle Kassenbewegungen lassen sich nach einer Sicherheitsabfrage löschen. Startbestand und aus Zahlungen erzeugte Barbuchungen sind geschützt.",
                "Bei Barzahlungen zeigt das Journal Mitglied und Artikel; ein Doppelklick öffnet die zugehörige Zahlung im Bearbeitungsdialog.")),

        T(
            "cashbook",
            "Auswertung",
            "Zahlungsjournal auswerten und exportieren",
            "Quartal oder Gesamtjahr mit getrennten Bar- und PayPal-Beträgen als PDF oder Excel-Datei speichern.",
            "kassenbuch auswertung quartal jahr pdf excel anfangsbestand endbestand saldo",
            "Kassenbuch",
            S(
                "Zeitraum auswählen",
                "Im Modul Kassenbuch zuerst Jahr und Zeitraum wählen. Mit Auswertung laden werden Barbuchungen und PayPal-Zahlungen in einem chronologischen Zahlungsjournal geladen.",
                "Der Anfangsbestand ist der Saldo unmittelbar vor dem gewählten Zeitraum.",
                "Eine im Zeitraum liegende erstmalige Startbuchung wird getrennt von gewöhnlichen Einnahmen ausgewiesen.",
                "Der Endbestand ergibt sich aus Anfangsbestand, Startbuchung, Einnahmen und Ausgaben."),
            S(
                "Kassenjournal prüfen",
                "Jede Zeile zeigt Datum, H für Zugang oder S für Abgang, Vorgang, Mitglied, Artikel, Zweck / Referenz und den Betrag in genau einer der Spalten Bar oder PayPal.",
                "Bei Barzahlungen wird die Referenz / der Verwendungszweck der Zahlung angezeigt. Falls sie nicht ausgefüllt wurde, bleibt die Beschreibung der Kassenbewegung sichtbar.",
                "Mitglied und Artikel werden bei Barzahlungen aus der verknüpften Zahlung und deren Verkaufszuordnung ermittelt. Für Ausgaben und freie Kassenbewegungen bleiben diese Felder leer.",
                "PayPal-Zahlungen stehen zwischen den Barbuchungen. Stornierte, rückgebuchte und erstattete Einträge zeigen ihren Status, aber keinen wirksamen Betrag.",
                "Der Barbestand ändert sich nur bei Barbuchungen. PayPal wird als eigener Periodenumsatz ausgewiesen; eine gemeinsame Bestandssumme wird nicht gebildet.",
                "Vor einem Export insbesondere unklare Verwendungszwecke kontrollieren."),
            S(
                "PDF und Excel",
                "PDF exportieren erzeugt ein druckbares Zahlungsjournal im Querformat mit Seitenzahlen und wiederholten Tabellenköpfen.",
                "Excel exportieren erzeugt eine XLSX-Arbeitsmappe mit einem konsolidierten Zahlungsjournal, formatierten Geld- und Datumswerten, fixierter Kopfzeile und Filterfunktion.",
                "Die Exporte enthalten genau den aktuell geladenen Zeitraum.")),

        T(
            "csv",
            "Datenaustausch",
            "Import und Export per CSV",
            "CSV-Austausch für Artikel & Preise, Verkäufe und Zahlungen.",
            "csv import export artikel preise verkäufe zahlungen excel sicherung",
            "Import & Export",
            S(
                "Unterstützte Bereiche",
                "Import & Export stellt separate CSV-Funktionen für Artikel & Preise, Verkäufe und Zahlungen bereit. Der Mitgliederimport befindet sich direkt im Mitglieder-Modul."),
            S(
                "Export als Vorlage",
                "Ein Export aus TelraTor.Handkasse ist die sicherste Ausgangsbasis für einen späteren Import, weil Spaltennamen und Formate bereits passen.",
                "CSV-Dateien vor Bearbeitung in Excel möglichst als UTF-8 behandeln.",
                "IDs, Verkaufsnummern und externe Transaktions-IDs nicht unnötig verändern."),
            S(
                "Importverhalten",
                "Der Import meldet Neu, Aktualisiert, Übersprungen und Fehler. Fehlerdetails sollten vor einem erneuten Lauf geprüft werden.",
                "Zahlungen mit nicht auflösbarer Verkaufszuordnung werden nicht stillschweigend als freie Zahlung übernommen.",
                "Externe Zahlungs-IDs unterstützen die Dublettenerkennung."),
            SN(
                "Sicher arbeiten",
                "Vor umfangreichen Importen eine Datensicherung erzeugen und zunächst mit wenigen Zeilen testen.",
                "CSV ist ein Datenaustauschformat, kein Ersatz für eine vollständige Datensicherung.")),

        T(
            "backup",
            "Administration",
            "Datensicherung und Wiederherstellung",
            "Warum die Sicherung über die Web-API läuft und wie .cmhbackup-Dateien behandelt werden.",
            "backup datensicherung restore wiederherstellen cmhbackup web api mysql",
            "Datensicherung",
            S(
                "Funktionsweise",
                "Die Datenbank ist auf vielen Webhostings nur vom Webserver selbst erreichbar. Deshalb erzeugt die PHP-Web-API die Sicherung serverseitig und überträgt sie an das Backoffice.",
                "Das Backoffice benötigt keine direkten MySQL-Zugangsdaten.",
                "Die Sicherungsdatei wird lokal auf dem Windows-PC gespeichert."),
            S(
                "Inhalt und Vertraulichkeit",
                "Die Sicherung enthält die fachlichen Handkassen-Tabellen und finanzielle Daten. Personenbezogene Stammdaten bleiben ab Schema 9 darin anwendungsseitig verschlüsselt; die Datei ist dennoch vertraulich zu behandeln.",
                "Serverkonfiguration, Datenbankpasswort und Datenschutzschlüssel aus storage/private/config.json werden nicht in die .cmhbackup-Datei aufgenommen.",
                "Für einen Serverumzug muss die private Konfiguration geschützt mitgenommen werden. Ohne den passenden Datenschutzschlüssel lehnt TelraTor.Handkasse die Wiederherstellung einer Schema-9-Sicherung ab."),
            S(
                "Wiederherstellung",
                "Eine Wiederherstellung verändert produktive Daten weitreichend. Vorher eine zusätzliche Sicherung des aktuellen Zustands erstellen und sicherstellen, dass keine parallelen Buchungen stattfinden."),
            SN(
                "Aufbewahrung",
                "Mindestens mehrere zeitlich getrennte Sicherungsstände an einem geschützten Ort aufbewahren.",
                "Eine Sicherung ist erst verlässlich, wenn der Wiederherstellungsweg grundsätzlich getestet wurde.")),

        T(
            "deployment",
            "Administration",
            "Deployment-Wizard",
            "Webanwendung veröffentlichen, SSH/SFTP prüfen und den veröffentlichten Stand verifizieren.",
            "deployment sftp ssh hostschlüssel veröffentlichen server web update setup",
            "Deployment-Wizard",
            S(
                "Zweck",
                "Der Deployment-Wizard überträgt die Webanwendung und unterstützt die Servereinrichtung. Die Eingaben werden lokal gespeichert; sensible Kennwörter werden mit Windows-Datenschutz geschützt.",
                "Auf einem Arbeitsplatz, der nur eine bestehende Installation benutzt, kann das Setup den Modus Nur Backoffice-Arbeitsplatz wählen. Dann ist der Wizard ausgeblendet und die Verbindung wird unter Einstellungen konfiguriert."),
            S(
                "SSH-Hostschlüssel",
                "Der Hostschlüssel schützt davor, versehentlich mit einem anderen Server zu kommunizieren.",
                "Hostschlüssel ermitteln.",
                "Den angezeigten SHA256-Fingerabdruck gegen eine vertrauenswürdige Quelle prüfen.",
                "Erst danach als vertrauenswürdig übernehmen und die Verbindung testen."),
            S(
                "Veröffentlichen",
                "Vor dem Upload lokales Webverzeichnis, Zielverzeichnis und öffentliche URL kontrollieren. Nach dem Upload prüft der Wizard die veröffentlichte health.php und damit die tatsächlich erreichbare Webversion."),
            S(
                "Nach dem Deployment",
                "Das Backoffice übernimmt die öffentliche URL sofort als aktive API-Adresse und führt einen neuen Statuscheck aus. Ein Neustart sollte bei gültiger Konfiguration nicht erforderlich sein."),
            SN(
                "Deployment-Kachel",
                "Die Übersicht zeigt, ob Web- oder DB-Update notwendig sind. Vor einem Update produktiver Daten empfiehlt sich eine aktuelle Datensicherung.",
                "Bei einem Versions-Mismatch zuerst prüfen, ob wirklich der richtige Web-Zielordner veröffentlicht wurde und ob Caches die alte Version liefern.")),

        T(
            "settings",
            "Administration",
            "Einstellungen und Web-API",
            "Basisadresse, API-Token und PayPal-Zugang zentral konfigurieren.",
            "einstellungen basisadresse api token paypal client secret verbindung",
            "Einstellungen",
            S(
                "Web-API",
                "Die Basisadresse zeigt auf die öffentliche TelraTor.Handkasse-Webinstallation. Das API-Token autorisiert das Backoffice für die benötigten Endpunkte.",
                "Basisadresse ohne versehentliche zusätzliche Pfade kontrollieren.",
                "API-Token in der Webadministration erzeugen.",
                "Speichern & Verbindung testen ausführen.",
                "Das Token wird Windows-benutzergebunden geschützt gespeichert."),
            S(
                "Handelnder Backoffice-Benutzer",
                "Für protokollierte Backoffice-Aktionen wird ein aktiver Administrator oder Kassenwart ausgewählt. Das API-Token bleibt die technische Anmeldung und bestimmt weiterhin die Berechtigung.",
                "Nach einem Benutzerwechsel Zuordnung speichern wählen.",
                "Ist die Person deaktiviert oder nicht mehr berechtigt, lehnt die API weitere Schreibvorgänge ab, bis eine gültige Auswahl gespeichert wurde."),
            S(
                "PayPal",
                "Client-ID, Client-Secret sowie Live/Sandbox werden hier gepflegt. Die Transaktionen selbst werden im separaten PayPal-Modul geladen.",
                "Ein leeres Secret beim Bearbeiten bedeutet: gespeichertes Secret beibehalten.",
                "Nach einer Änderung Verbindung testen."),
            SN(
                "Fehler bei der Verbindung",
                "Ein erreichbares health.php bedeutet noch nicht automatisch, dass das API-Token gültig ist.",
                "Bei gesperrten Modulen Statuszeile, Webversion, API-Token und Serverantwort gemeinsam prüfen.")),

        T(
            "webfrontend",
            "Web-Frontend",
            "Web-Frontend im täglichen Betrieb",
            "Aufgabenteilung zwischen Backoffice und Weboberfläche.",
            "web frontend smartphone verkauf zahlung admin verkäufer kassenwart",
            null,
            S(
                "Aufgabenteilung",
                "Das Web-Frontend ist vor allem für die schnelle Erfassung direkt an Ausgabe oder Kasse gedacht. Die umfassende Stammdatenpflege und Kontrolle erfolgt bevorzugt im Backoffice.",
                "Verkauf buchen: Mitglied erhält einen Artikel.",
                "Zahlung buchen: tatsächlichen Zahlungseingang erfassen und möglichst einem Verkauf zuordnen.",
                "Administrative Webfunktionen stehen nur entsprechend berechtigten Rollen zur Verfügung."),
            S(
                "Smartphone",
                "Auf kleinen Displays wird die Navigation kompakt als Kopfzeile mit aufklappbarem Menü dargestellt. Alle Webtabellen wechseln zusätzlich in beschriftete Karten, damit Inhalte ohne horizontales Scrollen lesbar bleiben. Das erleichtert den Einsatz direkt am Verkaufsort."),
            SN(
                "Konsistenz",
                "Backoffice und Web-Frontend greifen auf dieselbe Web-API und Datenbank zu. Änderungen sind deshalb grundsätzlich sofort gemeinsam wirksam.",
                "Bei sichtbaren Altständen zuerst Aktualisieren bzw. Browser-/PWA-Cache prüfen, nicht doppelt buchen.")),

        T(
            "2fa",
            "Web-Frontend",
            "Zwei-Faktor-Authentifizierung",
            "Authenticator-App, QR-Code, E-Mail-Fallback und vertrauenswürdiges Gerät.",
            "2fa zwei faktor authenticator totp qr code email vertrauenswürdig 30 tage",
            null,
            S(
                "Authenticator-App",
                "Nach Passwortprüfung wird ein zweiter Faktor verlangt. Für TOTP kann bei der Einrichtung der QR-Code mit einer kompatiblen Authenticator-App gescannt werden.",
                "Der QR-Code wird lokal im Browser aus der otpauth-URI erzeugt; das Secret wird nicht an einen externen QR-Dienst gesendet.",
                "Der manuelle Schlüssel bleibt als Fallback für Geräte ohne QR-Scan verfügbar.",
                "Nach erfolgreicher Einrichtung wird das Secret nicht erneut im Klartext angezeigt."),
            S(
                "E-Mail als Alternative",
                "Wenn die Authenticator-App nicht verfügbar ist, kann ein Einmalcode per E-Mail angefordert werden. Der Code ist nur kurz gültig."),
            S(
                "Gerät 30 Tage vertrauen",
                "Nach einer vollständigen Anmeldung kann derselbe Browser die Anmeldung bis zu 30 Tage wiederherstellen. Benutzername, Kennwort und zweiter Faktor müssen während dieser Zeit nicht erneut eingegeben werden.",
                "Der signierte Vertrauensnachweis ist an Benutzer, Kennwortstand, Rolle, 2FA-Version und Browser gebunden. Abmeldung sowie Kennwort-, Rollen- oder 2FA-Änderungen machen ihn ungültig.",
                "Auf öffentlichen oder gemeinsam genutzten Geräten die Option abwählen und nach der Nutzung immer ausdrücklich abmelden."),
            SN(
                "Verlust des Authenticators",
                "Zuerst den E-Mail-Fallback verwenden. Falls auch dieser nicht möglich ist, muss ein Administrator den betroffenen Zugang bzw. die 2FA-Einrichtung kontrolliert zurücksetzen.",
                "2FA-Secrets niemals per unverschlüsselter Nachricht weitergeben.")),

        T(
            "workflows",
            "Praxis",
            "Typische Arbeitsabläufe",
            "Konkrete Schrittfolgen für Ausgabe, Zahlung, PayPal und Inventur.",
            "workflow ablauf tagesgeschäft artikel ausgabe inventur paypal",
            "Übersicht",
            S(
                "Artikel wird ausgegeben, später bezahlt",
                "1. Verkauf erfassen. 2. Verkauf bleibt Offen. 3. Zahlung später erfassen. 4. Offenen Verkauf auswählen. 5. Nach vollständigem Betrag zeigt der Verkauf Bezahlt."),
            S(
                "Teilzahlung",
                "1. Verkauf erfassen. 2. Erste Zahlung dem Verkauf zuordnen. 3. Status wird Teilbezahlt. 4. Zweite Zahlung demselben Verkauf zuordnen. 5. Nach Erreichen der Verkaufssumme wird Bezahlt angezeigt."),
            S(
                "PayPal-Zahlung",
                "1. PayPal-Zugang unter Einstellungen prüfen. 2. Im PayPal-Modul Zeitraum laden. 3. Zuordnungsvorschlag kontrollieren. 4. Offenen Verkauf gegebenenfalls manuell wählen. 5. Als Zahlung übernehmen. 6. Verkaufsstatus kontrollieren."),
            S(
                "Ausgabe aus der Handkasse",
                "1. Im Web-Frontend Kasse & Ausgaben öffnen. 2. Art Ausgabe wählen. 3. Datum und Betrag erfassen. 4. Kategorie und Lieferant/Empfänger angeben. 5. Verwendungszweck und möglichst die Belegnummer ergänzen. 6. Buchung speichern und den reduzierten Kassenbestand kontrollieren."),
            S(
                "Startbestand der Handkasse",
                "1. Im Web-Frontend Kasse & Ausgaben öffnen. 2. Im Abschnitt Startbestand den vorhandenen Bargeldbetrag eintragen. 3. Passenden Stichtag und optional eine Notiz ergänzen. 4. Startbestand festlegen. 5. Betrag und Eintrag im Kassenjournal kontrollieren. Der Startbestand kann je Abteilung nur einmal angelegt werden."),
            S(
                "Inventur / Anfangsbestand",
                "1. Variante öffnen. 2. Bestand führen aktivieren. 3. Bestand erfassen. 4. Tatsächlich gezählte Menge eingeben. 5. Datum und Notiz ergänzen. 6. Differenzbewegung speichern."),
            S(
                "Großer CSV-Import",
                "1. Datensicherung. 2. Kleinen Testimport durchführen. 3. Ergebnis prüfen. 4. Gesamtdaten importieren. 5. Fehlerdetails bearbeiten. 6. Bei Mitgliedern anschließend Dublettenprüfung verwenden.")),

        T(
            "troubleshooting",
            "Praxis",
            "Fehlerbehebung",
            "Häufige Ursachen bei API, Preisen, Deployment, CSV und PayPal.",
            "fehler problem not_found api preis deployment csv paypal token cache",
            "Einstellungen",
            S(
                "Web-API nicht erreichbar",
                "Öffentliche Basisadresse und health.php im Browser prüfen. Bei Netzwerk-/TLS-Problemen zuerst die Erreichbarkeit lösen, bevor das API-Token untersucht wird."),
            S(
                "Web-API erreichbar, Module trotzdem gesperrt",
                "Meist ist das API-Token ungültig, die Webversion zu alt oder ein Schema-Update erforderlich. Die Statuszeile und Deployment-Kachel zeigen die Richtung an."),
            S(
                "Kein Preis für Verkauf",
                "Prüfen, ob die gewählte Variante mindestens einen Preisstand besitzt. Danach kontrollieren, ob Web- und Backoffice-Version zusammenpassen und der neue Preis wirklich gespeichert wurde."),
            S(
                "CSV erzeugt unerwartete Datensätze",
                "Spaltenüberschriften und Identifikationsfelder prüfen. Bei Mitgliedern nach einem problematischen Import zuerst die Dublettenprüfung verwenden, bevor erneut importiert wird."),
            S(
                "PayPal liefert nichts",
                "Live/Sandbox, Client-ID/Secret und Zeitraum kontrollieren. Neueste Transaktionen können bei PayPal verzögert in Transaction Search erscheinen."),
            S(
                "Nach Deployment weiterhin alte Version",
                "Zielpfad, öffentliche URL und health.php prüfen. Webserver-/Proxy-/Browsercache können einen alten Stand sichtbar halten."),
            SN(
                "Fehlerdetails",
                "Bei einer Fehlermeldung sind Exception-Typ, API-Meldung und Stacktrace für die technische Diagnose hilfreich.",
                "Keine Passwörter, API-Tokens, PayPal-Secrets oder 2FA-Secrets in Fehlerberichte kopieren.")),

        T(
            "security",
            "Praxis",
            "Sicherheit und Nachvollziehbarkeit",
            "Grundregeln für Zugangsdaten, Backups und Korrekturbuchungen.",
            "sicherheit datenschutz backup geheimnis token passwort audit nachvollziehbar",
            null,
            S(
                "Zugangsdaten",
                "API-Token, SSH-Passwörter und andere lokale Geheimnisse werden soweit vorgesehen mit Windows-Datenschutz gespeichert. PayPal-Secrets verbleiben auf dem Webserver."),
            S(
                "Fachliche Nachvollziehbarkeit",
                "Bestände, Verkäufe und Zahlungen möglichst über die vorgesehenen Korrektur- und Bearbeitungsfunktionen ändern. Direkte Datenbankänderungen umgehen Schutzlogik und können Historien inkonsistent machen."),
            S(
                "Datensicherung",
                "Sicherungen enthalten personenbezogene und finanzielle Vereinsdaten und gehören in einen geschützten Aufbewahrungsbereich."),
            S(
                "Minimalprinzip",
                "Benutzern nur die Rollen und Rechte geben, die sie für ihre Aufgabe benötigen. Nicht mehr benötigte Zugänge deaktivieren.")),

        T(
            "updates",
            "Administration",
            "Installation und Softwareupdates",
            "Signiertes Inno-Setup, automatische Updateprüfung und Update-Manifest.",
            "update installer inno setup signatur sha256 automatisch software-brarefen",
            null,
            S(
                "Automatische Updateprüfung",
                "Das Backoffice prüft beim Start die veröffentlichte Update-Datei unter software-brarefen.de. Ist eine neuere Backoffice-Version verfügbar, wird die Installation angeboten.",
                "Über Updates in der Seitenleiste kann die Prüfung jederzeit manuell gestartet werden.",
                "Der Download erfolgt ausschließlich über HTTPS und wird vor dem Start mit dem im Manifest veröffentlichten SHA-256-Wert verglichen."),
            S(
                "Update-Manifest",
                "Der Release-Build erzeugt telrator-handkasse-update.json zusammen mit dem signierten Installer. Beide Dateien werden in dasselbe Update-Verzeichnis auf software-brarefen.de übertragen.",
                "Die JSON-Datei enthält Version, Installer-URL, SHA-256 und Release-Hinweise."),
            S(
                "Kleiner Installer",
                "Der Inno-Setup-Installer ist framework-dependent und enthält deshalb nicht die komplette .NET-Laufzeit. Dadurch bleibt das Paket klein.",
                "Auf dem Zielrechner wird Microsoft .NET 10 Desktop Runtime x64 benötigt."),
            SN(
                "Code-Signing",
                "Das Release-Skript signiert zuerst die Backoffice-EXE und danach das fertige Inno-Setup mit SignTool und SHA-256-Zeitstempel.",
                "Der USB-Code-Signing-Token und dessen PIN bleiben ausschließlich auf dem Release-Rechner.")),

        T(
            "ui",
            "Praxis",
            "Bedienung, Suche und Tastatur",
            "Grundprinzipien der Backoffice-Oberfläche und schnelle Bedienwege.",
            "bedienung icon button doppelklick f1 suche filter tastatur",
            null,
            S(
                "Icon-Buttons",
                "Die Symbolleisten verwenden kompakte Icon-Buttons. Die Bedeutung wird beim Überfahren mit der Maus als Tooltip angezeigt. Typisch sind Aktualisieren, Neu, Bearbeiten und Löschen."),
            S(
                "Doppelklick",
                "In den Listen für Verkäufe und Zahlungen öffnet ein Doppelklick den ausgewählten Datensatz zum Bearbeiten. In anderen Listen steht die Bearbeiten-Aktion über den Icon-Button zur Verfügung."),
            S(
                "Suche und Filter",
                "Suchfelder filtern fachliche Schlüssel wie Namen, Nummern, Referenzen oder Artikel. Statusfilter grenzen offene bzw. abgeschlossene Vorgänge ein."),
            S(
                "F1-Hilfe",
                "F1 öffnet dieses Hilfe-Center und wählt automatisch das Thema passend zum aktuell geöffneten Modul. Über Hilfe in der Seitenleiste funktioniert derselbe kontextsensitive Einstieg."),
            SN(
                "Direkter Sprung",
                "Bei Hilfethemen mit zugehörigem Backoffice-Modul erscheint oben der Button Zum Modul. Damit kann direkt aus der Dokumentation in den betreffenden Bereich gewechselt werden.",
                "Die Hilfe benötigt keine Web-API und steht auch bei Verbindungsproblemen zur Verfügung.")),
    ];

    /// <summary>
    /// Forwards every argument unchanged and in the same order to the HelpTopic constructor.
    /// targetModule is the only nullable parameter. Because sections is a params array, sections
    /// can be listed inline after the six strings. A call with no sections would pass an empty
    /// array, not null.
    /// </summary>
    private static HelpTopic T(string id, string category, string title, string summary, string keywords, string? targetModule, params HelpSection[] sections) =>
        new(id, category, title, summary, keywords, targetModule, sections);

    /// <summary>
    /// Builds a section without a note by passing null as the constructor's fourth argument. Every
    /// string after text becomes a bullet, in the order written. A call with only a heading and
    /// text, such as the "Aktualität der Kennzahlen" section, yields an empty bullet array.
    /// Numbered step sequences, as in the workflows topic, are written inside the text string
    /// rather than as bullets.
    /// </summary>
    private static HelpSection S(string heading, string text, params string[] bullets) =>
        new(heading, text, bullets, null);

    /// <summary>
    /// Builds a section with a note. The note is the third positional argument, ahead of the
    /// bullets, because a params parameter must come last. The constructor, however, receives the
    /// bullets before the note. In SN("Dubletten prüfen", text, "Bei Familien …") the third string
    /// becomes the note and the bullet array is empty. Changing a call from S to SN, or back,
    /// therefore turns the first bullet into the note or the note into a bullet.
    /// </summary>
    private static HelpSection SN(string heading, string text, string note, params string[] bullets) =>
        new(heading, text, bullets, note);
}
