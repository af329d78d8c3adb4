/*
 * Holds the German-language terms of use as a compile-time constant, together with a version
 * identifier and an effective date. It also decides from already loaded settings whether
 * acceptance is still required. The text is display data only: nothing here parses it or enforces
 * what it says. RequiresAcceptance only reads settings, so callers must load them first and must
 * record the acceptance timestamp elsewhere.
 */
namespace FileAgent.Core;

/// <summary>
/// Static with only constants and one pure method, so it keeps no state and needs no instance or
/// set-up order.
/// </summary>
public static class UsageTerms
{
    /// <summary>
    /// The same identifier is typed by hand into the header of Text, because the literal does not
    /// interpolate this constant. Changing one means editing the other. As a const, its value is
    /// copied into other assemblies at build time, so they see a change only after they are
    /// rebuilt. RequiresAcceptance does not read it.
    /// </summary>
    public const string Version = "2026-08-07.2";
    /// <summary>
    /// Display string kept apart from Version and likewise repeated by hand in the header of Text.
    /// It is a const too, so the same rebuild rule applies.
    /// </summary>
    public const string EffectiveDate = "07.08.2026";

    /// <summary>
    /// In a raw string literal, the whitespace in front of the closing triple quote is removed from
    /// every content line. The newlines right after the opening and before the closing delimiter
    /// are not part of the value. Every content line must be indented at least as far as the
    /// closing delimiter, or the code does not compile. No escapes are processed, so backslashes
    /// and percent signs in the path text appear exactly as written. Blank lines separate
    /// paragraphs and numbered sections, so any display should keep line breaks.
    /// </summary>
    public const string Text = """
        NUTZUNGSBEDINGUNGEN FÜR FILEAGENT

        Version 2026-08-07.2 · Stand: 07.08.2026

        Bitte lesen Sie diese Nutzungsbedingungen vollständig. FileAgent darf erst verwendet werden, nachdem der Nutzer diesen Bedingungen ausdrücklich zugestimmt hat. Die Zustimmung wird ausschließlich lokal auf dem verwendeten Windows-Gerät gespeichert und nicht an Musterfirma AG übertragen.

        1. Anbieter und Kontakt

        Anbieter von FileAgent ist:

        Musterfirma AG
        Musterstraße 1
        1010 Wien
        Österreich

        Firmenbuchnummer: FN 000000 a
        Firmenbuchgericht: Handelsgericht Wien
        Unternehmensgegenstand: Zurverfügungstellung von IT-Dienstleistungen im Zusammenhang mit der automatisierten Datenverarbeitung
        E-Mail: office@musterfirma.example
        Telefon: +43 000 000 000
        Website: https://service.musterfirma.example/

        2. Geltungsbereich

        Diese Nutzungsbedingungen regeln die Installation und Verwendung der Windows-Anwendung FileAgent. Sie gelten unabhängig davon, ob FileAgent als portable Anwendung oder mittels MSI installiert wird. Abweichende Vereinbarungen gelten nur, wenn Musterfirma AG ihnen ausdrücklich in Textform zugestimmt hat.

        Für Verbraucher gelten zwingende gesetzliche Bestimmungen, insbesondere das Konsumentenschutzgesetz, uneingeschränkt. Für Unternehmer gelten ergänzend die unternehmensbezogenen Bestimmungen dieser Nutzungsbedingungen.

        3. Zustimmung und lokale Speicherung

        Die Nutzung setzt eine ausdrückliche Zustimmung über den in FileAgent angezeigten Zustimmungsdialog voraus. Ohne Zustimmung wird FileAgent beendet und kann nicht verwendet werden.

        FileAgent speichert die angenommene Version und den Zeitpunkt der Zustimmung ausschließlich in der lokalen Einstellungsdatei unter %LocalAppData%\FileAgent\settings.json. Die Zustimmung wird nicht online übermittelt. Die Nutzungsbedingungen können jederzeit über die Seitenleiste eingesehen werden.

        4. Nutzungsrecht

        Musterfirma AG gewährt dem Nutzer ein einfaches, nicht ausschließliches und nicht übertragbares Recht, FileAgent für eigene private oder betriebliche Zwecke auf unterstützten Windows-Geräten zu verwenden.

        Unzulässig sind insbesondere die Umgehung technischer Schutzmaßnahmen, die Nutzung zur Verletzung fremder Rechte, die Verbreitung von Schadsoftware sowie eine Verwendung, die gegen gesetzliche Vorschriften verstößt. Zwingende gesetzliche Rechte zur Untersuchung, Interoperabilität oder Sicherung bleiben unberührt.

        5. Leistungsumfang

        FileAgent analysiert vom Nutzer ausgewählte lokale Laufwerke, Wechseldatenträger, Ordner und Netzwerkpfade. Die Anwendung kann belegten Speicher, Ordnerhierarchien, Dateitypen und große Dateien darstellen sowie Ergebnisse als CSV exportieren.

        Die angezeigten Werte können von der in Windows ausgewiesenen Laufwerksbelegung abweichen. Gründe dafür sind insbesondere Dateisystemmetadaten, fehlende Zugriffsrechte, gleichzeitig veränderte Dateien, Hardlinks, Komprimierung, Sparse-Dateien, nicht unterstützte Dateisystemfunktionen und nicht erreichbare Netzwerkpfade. Näherungswerte werden nach Möglichkeit als solche gekennzeichnet.

        FileAgent ersetzt keine Datensicherung, Datenträgerdiagnose, Schadsoftwareprüfung, forensische Untersuchung oder professionelle Systemadministration.

        6. Lokale Datenverarbeitung und Netzwerkzugriffe

        FileAgent verarbeitet Scan-Ergebnisse ausschließlich lokal auf dem verwendeten Gerät. Das letzte vollständig abgeschlossene Scan-Ergebnis wird komprimiert unter %LocalAppData%\FileAgent\last-scan.json.gz zwischengespeichert. Der Cache kann insbesondere Ordner- und Dateipfade, Größenwerte, Dateitypen, Hinweise und Zeitangaben enthalten. Er dient dazu, beim nächsten Start ein höchstens zehn Minuten altes Ergebnis unmittelbar anzuzeigen. Ältere Ergebnisse werden nicht wiederverwendet; stattdessen beginnt FileAgent automatisch eine neue Analyse. Ein neuer vollständiger Scan überschreibt den vorherigen Cache. Abgebrochene oder fehlgeschlagene Scans werden nicht gespeichert.

        Der lokale Cache, Einstellungen und Diagnoseprotokolle werden nicht an Musterfirma AG oder andere externe Empfänger übertragen. FileAgent enthält keine Telemetrie, keine Werbung und keine automatische Absturzübermittlung. Der Nutzer kann den Cache jederzeit durch Löschen der genannten Datei entfernen.

        Bei einem vom Nutzer ausgewählten UNC-Pfad oder Netzlaufwerk greift FileAgent unmittelbar auf den angegebenen Server beziehungsweise die angegebene Freigabe zu. Dieser Zugriff ist technisch ein Netzwerkzugriff und unterliegt den Berechtigungen und Protokollen des jeweiligen Betreibers.

        Lokale Einstellungen und der Scan-Cache werden unter %LocalAppData%\FileAgent gespeichert. Sparsame Diagnoseprotokolle werden unter %LocalAppData%\FileAgent\Logs gespeichert und nach 14 Tagen entfernt. Sie können technische Fehlermeldungen und lokale Pfadbezüge enthalten. Der Nutzer kann diese Dateien selbst einsehen und löschen.

        7. Dateizugriffe und Administratormodus

        Der Nutzer entscheidet, welche Laufwerke, Ordner oder Netzwerkpfade analysiert werden. FileAgent liest Verzeichnis- und Dateiinformationen, um Speicherwerte zu berechnen. Ohne ausreichende Berechtigung werden einzelne Bereiche ausgelassen und als Hinweis ausgewiesen.

        Der Nutzer kann FileAgent freiwillig mit Administratorrechten neu starten. Dadurch erhält die Anwendung weitergehenden Zugriff auf geschützte Systembereiche. Der Nutzer darf diesen Modus nur verwenden, wenn er über die notwendigen Berechtigungen verfügt und die Auswirkungen versteht.

        8. Papierkorb und Dateiaktionen

        FileAgent kann vom Nutzer ausgewählte lokale Dateien oder Ordner nach einer gesonderten Bestätigung in den Windows-Papierkorb verschieben. FileAgent führt keine automatische Bereinigung und kein endgültiges Löschen aus. Netzwerkpfade, Laufwerkswurzeln und das aktuelle Scan-Ziel sind von dieser Funktion ausgeschlossen.

        Ob ein Eintrag tatsächlich wiederhergestellt werden kann, hängt vom Windows-Papierkorb, dem Datenträger, freien Speicherplatz, Systemeinstellungen und Eingriffen anderer Programme ab. Vor jeder Dateiaktion muss der Nutzer prüfen, ob der richtige Eintrag gewählt wurde und eine aktuelle Datensicherung besteht.

        9. Pflichten des Nutzers

        Der Nutzer ist dafür verantwortlich,

        - FileAgent nur auf Systemen und Daten zu verwenden, für die er eine ausreichende Berechtigung besitzt,
        - vor Dateiaktionen eine aktuelle, geprüfte und getrennt aufbewahrte Datensicherung anzulegen,
        - Scan-Ergebnisse und Näherungswerte vor betrieblichen Entscheidungen selbst zu überprüfen,
        - Betriebssystem, Datenträger und Sicherheitssoftware aktuell und funktionsfähig zu halten,
        - Administratormodus und Netzwerkzugriffe nur bei tatsächlichem Bedarf zu verwenden und
        - geltende Datenschutz-, Geheimhaltungs-, Urheber- und Zugriffsbestimmungen einzuhalten.

        10. Verfügbarkeit, Aktualisierungen und Gewährleistung

        Musterfirma AG schuldet keine ununterbrochene Verfügbarkeit und keine Kompatibilität mit jeder Hardware, jedem Dateisystem, jeder Windows-Version oder jeder Software eines Dritten. Funktionen können aus technischen, sicherheitsbezogenen oder rechtlichen Gründen geändert oder eingestellt werden.

        Gesetzliche Gewährleistungsrechte bleiben unberührt. Soweit gesetzlich zulässig, wird keine darüber hinausgehende Garantie für Fehlerfreiheit, Vollständigkeit, bestimmte Scan-Geschwindigkeit, Eignung für einen bestimmten Zweck oder vollständige Erfassung aller belegten Speicherbereiche übernommen.

        11. Haftung

        11.1 Musterfirma AG haftet nach den gesetzlichen Bestimmungen für Schäden, die vorsätzlich oder grob fahrlässig verursacht wurden, für Schäden aus der Verletzung des Lebens, des Körpers oder der Gesundheit sowie in Fällen zwingender gesetzlicher Haftung, insbesondere nach dem Produkthaftungsgesetz. Eine übernommene ausdrückliche Garantie bleibt ebenfalls unberührt.

        11.2 Bei leicht fahrlässiger Verletzung einer wesentlichen Vertragspflicht haftet Musterfirma AG nur für den vertragstypischen und bei Vertragsabschluss vernünftigerweise vorhersehbaren Schaden. Eine wesentliche Vertragspflicht ist eine Pflicht, deren Erfüllung die ordnungsgemäße Nutzung von FileAgent überhaupt erst ermöglicht und auf deren Einhaltung der Nutzer regelmäßig vertrauen darf.

        11.3 Im Übrigen ist die Haftung für leichte Fahrlässigkeit soweit gesetzlich zulässig ausgeschlossen.

        11.4 Gegenüber Unternehmern ist die Haftung für entgangenen Gewinn, mittelbare Schäden, Folgeschäden, Betriebsunterbrechungen und Datenverlust soweit gesetzlich zulässig ausgeschlossen. Dieser Ausschluss gilt nicht in den in Punkt 11.1 genannten Fällen. Eine Haftung für Datenverlust ist jedenfalls auf jenen Wiederherstellungsaufwand beschränkt, der bei ordnungsgemäßer und regelmäßiger Datensicherung erforderlich gewesen wäre, soweit eine solche Beschränkung gesetzlich zulässig ist.

        11.5 Musterfirma AG haftet soweit gesetzlich zulässig nicht für Schäden, die überwiegend durch fehlende Berechtigungen, unrichtige Bedienung, vom Nutzer bestätigte Dateiaktionen, fehlende Datensicherungen, defekte Datenträger, Schadsoftware, Eingriffe anderer Programme, nicht erreichbare Netzwerkdienste oder Veränderungen des Dateisystems während eines Scans verursacht wurden.

        11.6 Zwingende Rechte eines Verbrauchers und zwingende Haftungsbestimmungen werden durch diese Nutzungsbedingungen weder ausgeschlossen noch eingeschränkt.

        12. Dienste und Komponenten Dritter

        FileAgent nutzt Funktionen des Windows-Betriebssystems und der .NET-Laufzeit. Für Betriebssystem, Dateisystemtreiber, Netzwerkdienste und sonstige Komponenten Dritter gelten zusätzlich die Bedingungen des jeweiligen Anbieters. Musterfirma AG übernimmt keine Kontrolle über Verfügbarkeit oder Verhalten solcher Komponenten.

        13. Support und Aktualisierungen

        Sofern nicht gesondert vereinbart, besteht kein Anspruch auf persönliche Unterstützung, Wartung, Fehlerbehebung oder Bereitstellung bestimmter Aktualisierungen. Sicherheits- oder Funktionsupdates können eine neue Installation und eine erneute Zustimmung zu aktualisierten Nutzungsbedingungen erfordern.

        14. Beendigung der Nutzung

        Der Nutzer kann die Nutzung jederzeit beenden, indem er FileAgent schließt und die portable Datei löscht beziehungsweise die installierte Anwendung deinstalliert. Lokale Einstellungen, Scan-Cache und Diagnoseprotokolle können anschließend unter %LocalAppData%\FileAgent manuell gelöscht werden.

        15. Anwendbares Recht und Gerichtsstand

        Es gilt österreichisches Recht unter Ausschluss seiner Verweisungsnormen und des UN-Kaufrechts, soweit dem keine zwingenden Verbraucherschutzbestimmungen entgegenstehen.

        Für Streitigkeiten mit Unternehmern wird, soweit gesetzlich zulässig, die ausschließliche Zuständigkeit des sachlich zuständigen Gerichts in Wien vereinbart. Für Verbraucher gelten die gesetzlichen Gerichtsstände.

        16. Schlussbestimmungen

        Sollte eine Bestimmung dieser Nutzungsbedingungen ganz oder teilweise unwirksam oder undurchsetzbar sein, bleiben die übrigen Bestimmungen unberührt. Anstelle der unwirksamen Bestimmung gelten die gesetzlichen Vorschriften. Bei Fragen zu FileAgent oder diesen Nutzungsbedingungen kann sich der Nutzer an office@musterfirma.example wenden.
        """;

    /// <summary>
    /// The result depends only on AcceptedTermsAt. Null gives true, meaning consent must still be
    /// obtained. Any stored value gives false, whichever Version is current.
    /// </summary>
    public static bool RequiresAcceptance(AppSettings settings)
    {
        // A null settings object throws ArgumentNullException rather than counting as not
        // accepted. A failed settings load therefore has to be handled before this call.
        ArgumentNullException.ThrowIfNull(settings);
        // Example: settings with AcceptedTermsAt null return true. After a timestamp has been
        // stored and the settings reloaded, the same call returns false.
        return settings.AcceptedTermsAt is null;
    }
}
