/*
 * Works out which language a mailbox uses from its folder names, and maps localized well-known
 * folder names to standard folder types. A static table holds one entry per language: a display
 * label, a culture, an optional default time zone and six folder names whose positions follow the
 * FolderName enum. FindCulture scores every table entry by how many of the supplied names it
 * contains and returns the entry with the highest score. GetStandardFldrType finds the first entry
 * containing a name and turns that name's position into a MigrationStandardFolderType.
 * DetermineLanguageAndCulture is separate from the table: it builds a culture name such as "en-GB"
 * from a language and a country code, and falls back to a partial match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace GALLANIX.Common.Types
{
    public class MailBoxFolderLocalizationInfo
    {
        /// <summary>
        /// Each value is the index of that folder in every folder-name array of the table below.
        /// Every array must therefore list Inbox, Drafts, Sent Items, Deleted Items, Junk Email and
        /// Notes in exactly this order, because GetFolderType switches on that index.
        /// </summary>
        public enum FolderName
        {
            Inbox = 0,
            Drafts = 1,
            SentItems = 2,
            DeletedItems = 3,
            JunkEmail = 4,
            /// <summary>
            /// Notes is the last index, 5. Adding a new folder kind means adding a value here and
            /// putting a name at the same position in every array of the table.
            /// </summary>
            Notes = 5
        }

        //The culture and time zone info provided by the source is specific to the mailbox and not the machine. 
        //So when the source is migrating from China, time zone info would provide something like PRC/China, 
        //culture info would provide info likely to be zh_Hans or zh-Hant,
        //in such circumstances the source would provide the folder in the local language so sometime down the line 
        //when investigating the migration issues, the folders would be shown to the agent in Chinese. The only setting that we
        //can modify is the system wide language on the system where we are doing the migration.
        //we would potentially be able to log language info as reported by the source, time zone info from source and the system wide language.
        static readonly FolderLocalizationInfo[] FoldersInfo = new[]
            {
                new FolderLocalizationInfo(
                    "English",
                    new CultureInfo("en"),
                    null,
                    new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items", "Junk Email", "Notes" }),
                new FolderLocalizationInfo(
                    "Arabic" ,
                    new CultureInfo("ar"),
                    null,
                    new[] { "البريد الوارد", "الداما", "العناصر المرسلة", "العناصر المحذوفة", "البريد الإلكتروني غير المرغوب فيه", "ملاحظات" }),
                new FolderLocalizationInfo(
                    "Chinese (Simplified)" ,
                    new CultureInfo("zh-Hans"), 
                    null,
                    new[] { "收件箱", "草稿", "已发送的邮件", "已删除邮件", "垃圾邮件", "便笺" }),
                new FolderLocalizationInfo(
                    "Chinese (Traditional)" ,
                    new CultureInfo("zh-Hant"), 
                    null,
                    new[] { "收件匣", "草稿", "寄件備份", "刪除的郵件", "垃圾郵件", "注意" }),
                new FolderLocalizationInfo(
                    "Danish" ,
                    new CultureInfo("da"),
                    TimeZoneLocalizationInfo.Danmark,
                    new[] { "Indbakke", "Kladder", "Sendt post", "Slettet post", "Uønsket mail", "Noter" }),
                new FolderLocalizationInfo(
                    "Dutch",
                    new CultureInfo("nl"),
                    TimeZoneLocalizationInfo.Netherland,
                    new[] { "Postvak IN", "Concepten", "Verzonden items", "Verwijderde items", "Ongewenste e-mail", "Notities" }),
                new FolderLocalizationInfo(
                    "Finish" ,
                    new CultureInfo("fi"),
                    TimeZoneLocalizationInfo.Finland,
                    new[] { "Saapuneet", "Luonnokset", "Lähetetyt", "Poistetut", "Roskaposti", "Huomautukset" }),
                new FolderLocalizationInfo(
                    "French" ,
                    new CultureInfo("fr"),
                    TimeZoneLocalizationInfo.France,
                    new[] { "Boîte de réception", "Brouillons", "Éléments envoyés", "Éléments supprimés", "Courrier indésirable", "Notes" }),
                new FolderLocalizationInfo(
                    "German" ,
                    new CultureInfo("de"),
                    TimeZoneLocalizationInfo.Germany,
                    new[] { "Posteingang", "Entwürfe", "Gesendete Elemente", "Gelöschte Elemente", "Junk-E-Mail", "Hinweise" }),
                new FolderLocalizationInfo(
                    "Bulgarian" ,
                    new CultureInfo("bg"),                    
                    TimeZoneLocalizationInfo.Bulgaria,
                    new[] { "Входящи", "Чернови", "Изпратени", "Изтрити", "Нежелана поща", "Забележки" }),
                new FolderLocalizationInfo(
                    "Czech" ,
                    new CultureInfo("cs"),
                    TimeZoneLocalizationInfo.Czech,
                    new[] { "Doručená pošta", "Koncepty", "Odeslaná pošta", "Odstraněná pošta", "Nevyžádaná pošta", "Poznámky" }),
                new FolderLocalizationInfo(
                    "Estonian",
                    new CultureInfo("et"),
                    TimeZoneLocalizationInfo.Estonia,
                    new[] { "Sisse", "Mustandid", "Saadetud", "Kustutatud", "Rämpspost", "Märkused" }),
                new FolderLocalizationInfo(
                    "Greek" ,
                    new CultureInfo("el"),
                    TimeZoneLocalizationInfo.Greece,
                    new[] { "Εισερχόμενα", "Πρόχειρα", "Απεσταλμένα", "Διαγραμμένα", "Ανεπιθύμητη αλληλογραφία", "Σημειώσεις" }),
                new FolderLocalizationInfo(
                    "Hebrew" ,
                    new CultureInfo("he"),
                    TimeZoneLocalizationInfo.Israel,
                    new[] { "תיבת דואר נכנס", "טיוטות", "פריטים שנשלחו", "פריטים שנמחקו", "דואר זבל", "הערות" }),
                new FolderLocalizationInfo(
                    "Hungarian" ,
                    new CultureInfo("hu"),
                    TimeZoneLocalizationInfo.Hungary,
                    new[] { "Beérkezett üzenetek", "Piszkozatok", "Elküldött elemek", "Törölt elemek", "Levélszemét", "Megjegyzések" }),
                new FolderLocalizationInfo(
                    "Italian",
                    new CultureInfo("it"),
                    TimeZoneLocalizationInfo.Italy,
                    new[] { "Posta in arrivo", "Bozze", "Posta inviata", "Posta eliminata", "Posta indesiderata", "Note" }),
                new FolderLocalizationInfo(
                    "Japanese" ,
                    new CultureInfo("ja"),
                    TimeZoneLocalizationInfo.Japan,
                    new[] { "受信トレイ", "下書き", "送信済みアイテム", "削除済みアイテム", "迷惑メール", "注" }),
                new FolderLocalizationInfo(
                    "Korean" ,
                    new CultureInfo("ko"),
                    TimeZoneLocalizationInfo.Korea,
                    new[] { "받은 편지함", "임시 보관함", "보낸 편지함", "지운 편지함", "정크 메일", "메모" }),
                new FolderLocalizationInfo(
                    "Latvian" ,
                    new CultureInfo("lv"),
                    TimeZoneLocalizationInfo.Latvia,
                    new[] { "Iesūtne", "Melnraksti", "Nosūtītie vienumi", "Izdzēstie vienumi", "Nevēlamais e-pasts", "Piezīmes" }),
                new FolderLocalizationInfo(
                    "Norvegian" ,
                    new CultureInfo("nb"),
                    TimeZoneLocalizationInfo.Norvway,
                    new[] { "Innboks", "Kladd", "Sendte elementer", "Slettede elementer", "Søppelpost", "Notater" }),
                new FolderLocalizationInfo(
                    "Polish",
                    new CultureInfo("pl"),
                    TimeZoneLocalizationInfo.Poland,
                    new[] { "Skrzynka odbiorcza", "Wersje robocze", "Elementy wysłane", "Elementy usunięte", "Wiadomości-śmieci", "Uwagi" }),
                new FolderLocalizationInfo(
                    "Portuguese",
                    new CultureInfo("pt"),
                    TimeZoneLocalizationInfo.Portugual,
                    new[] { "Caixa de Entrada", "Rascunhos", "Itens Enviados", "Itens Excluídos", "Lixo Eletrônico", "Observações" }),
                new FolderLocalizationInfo(
                    "Russian",
                    new CultureInfo("ru"),
                    null,
                    new[] { "Входящие", "Черновики", "Отправленные", "Удаленные", "Нежелательная почта", "Примечания" }),
                new FolderLocalizationInfo(
                    "Slovenian" ,
                    new CultureInfo("sl"),
                    TimeZoneLocalizationInfo.Slovenia,
                    new[] { "Prejeto", "Osnutki", "Poslano", "Izbrisano", "Neželena e-pošta", "Opombe" }),
                new FolderLocalizationInfo(
                    "Spanish" ,
                    new CultureInfo("es"),
                    TimeZoneLocalizationInfo.Spain,
                    new[] { "Bandeja de entrada", "Borradores", "Elementos enviados", "Elementos eliminados", "Correo no deseado", "Notas" }),
                new FolderLocalizationInfo(
                    "Swedish",
                    new CultureInfo("sv"),
                    TimeZoneLocalizationInfo.Sweeden,
                    new[] { "Inkorgen", "Utkast", "Skickat", "Borttaget", "Skräppost", "Obs" }),
                new FolderLocalizationInfo(
                    "Thai",
                    new CultureInfo("th"),
                    TimeZoneLocalizationInfo.Thailand,
                    new[] { "กล่องจดหมายเข้า", "แบบร่าง", "รายการที่ถูกส่ง", "รายการที่ถูกลบ", "อีเมลขยะ", "บันทึกย่อ" }),
                new FolderLocalizationInfo(
                    "Turkish" ,
                    new CultureInfo("tr"),
                    TimeZoneLocalizationInfo.Turkey,
                    new[] { "Gelen Kutusu", "Taslaklar", "Gönderilmiş Öğeler", "Silinmiş Öğeler", "Önemsiz E-posta", "Notlar" }),
                new FolderLocalizationInfo(
                    "Ukrainian" ,
                    new CultureInfo("uk"),
                    TimeZoneLocalizationInfo.Ukraine, 
                    new[] { "Вхідні", "Чернетки", "Надіслані", "Видалені", "Небажана пошта", "Нотатки" }),
                new FolderLocalizationInfo(
                    "Vietnamese" ,
                    new CultureInfo("vi"),
                    TimeZoneLocalizationInfo.Vietnam,
                    new[] { "Hộp thư đến", "Bản thảo", "Mục đã Gửi", "Mục đã Xóa", "Email Rác", "Ghi chú" })
            };

        /// <summary>
        /// Votes for a language. Each supplied name adds one to the count of the first table entry
        /// that contains it, and the entry with the most votes wins. Example: the names
        /// Posteingang, Entwürfe and Notes give German 2 and English 1, so German is returned. Null
        /// is returned when the sequence is empty or no name matches.
        /// </summary>
        public static FolderLocalizationInfo FindCulture(IEnumerable<string> folderNames)
        {
            // Keyed by the table entries themselves. FolderLocalizationInfo does not override
            // Equals or GetHashCode, so keys compare by reference; this works because each entry
            // is a single static instance.
            Dictionary<FolderLocalizationInfo, int> cultureCounts = new Dictionary<FolderLocalizationInfo, int>();
            foreach (string name in folderNames)
            {
                // Table order matters. A name found in more than one entry, such as Notes in
                // English and French or the Drafts name shared by the two Chinese entries, is
                // credited only to the earliest entry because of the break below.
                foreach (var info in FoldersInfo)
                {
                    if (info.HasMatchingName(name))
                    {
                        int count;
                        if (cultureCounts.TryGetValue(info, out count))
                        {
                            cultureCounts[info] = count + 1;
                        }
                        else
                        {
                            cultureCounts.Add(info, 1);
                        }
                        // Stopping after the first match ensures that one folder name never votes
                        // twice.
                        break;
                    }
                }
            }

            if (cultureCounts.Count > 0)
            {
                // OrderByDescending is a stable sort, so when counts tie, the entry that the
                // dictionary enumerates first is returned.
                return cultureCounts.OrderByDescending(c => c.Value).First().Key;
            }
            return null;
        }

        /// <summary>
        /// Public entry point onto the nested class's internal lookup. It returns None for blank or
        /// unrecognized names.
        /// </summary>
        public static MigrationStandardFolderType GetStandardFldrType(string folderName)
        {
            return FolderLocalizationInfo.GetFolderType(folderName);
        }

        /// <summary>
        /// Builds a specific culture name of the form language-COUNTRY. The country code may be two
        /// letters, or a locale-style string with an underscore, in which case everything after the
        /// first underscore is kept: "en" with "en_GB" gives "en-GB". A code longer than two
        /// characters with no underscore throws. countryCode must not be null, because its Length
        /// is read before anything else.
        /// </summary>
        public static string DetermineLanguageAndCulture(string language, string countryCode)
        {
            if (countryCode.Length > 2 && countryCode.Contains("_"))
            {
                // Only the first underscore is cut, so "zh_Hans_CN" leaves "Hans_CN".
                countryCode = countryCode.Substring(countryCode.IndexOf("_", StringComparison.Ordinal) + 1);
            }
            else if (countryCode.Length > 2)
            {
                throw new Exception("Unble to determine country code from provided Country");
            }

            // The language is lowercased and the country uppercased with invariant rules, so the
            // casing does not depend on the machine's culture.
            string cultureName = string.Format(
                CultureInfo.InvariantCulture,
                "{0}-{1}",
                language.ToLowerInvariant(),
                countryCode.ToUpperInvariant());
            try
            {
                // The culture is constructed only to check the name. If construction throws,
                // control goes to the catch; if it succeeds, the instance is discarded and the
                // string is returned.
                CultureInfo readCulture = new CultureInfo(cultureName);
                return cultureName;
            }
            catch
            {
                // The fallback picks the first specific culture whose name begins with the
                // language exactly as given (not lowercased here), in the order GetCultures
                // returns them. Any exception thrown in the try reaches this path, not only an
                // unknown culture name.
                CultureInfo partialMatch = CultureInfo.GetCultures(CultureTypes.SpecificCultures).FirstOrDefault(p => p.Name.StartsWith(language));
                if (partialMatch == null)
                {
                    throw new Exception("Unable to find any culture starting with given language");
                }

                return partialMatch.Name;
            }
        }

        /// <summary>
        /// One language's entry. It holds the label returned by ToString, the culture and default
        /// time zone exposed as properties, and the six folder names indexed by FolderName. None of
        /// these values change after construction.
        /// </summary>
        public class FolderLocalizationInfo
        {
            readonly string _name;
            /// <summary>
            /// Indexed by FolderName. The constructor stores the array as passed and does not check
            /// its length.
            /// </summary>
            readonly string[] _folderNames;

            public FolderLocalizationInfo(string name,  CultureInfo culture, TimeZoneInfo defaultTimeZone, string[] folderNames)
            {
                _name = name;
                CultureInfo = culture;
                DefaultTimeZone = defaultTimeZone;
                _folderNames = folderNames;
            }

            public CultureInfo CultureInfo { get; private set; }
            public TimeZoneInfo DefaultTimeZone { get; private set; }

            public bool HasMatchingName(string name)
            {
                // Uses a case-insensitive ordinal comparison. With OrdinalIgnoreCase the culture
                // argument does not change the result, so a given name matches the same way in
                // every entry.
                return _folderNames.Any(folderName => string.Compare(name, folderName, CultureInfo, CompareOptions.OrdinalIgnoreCase) == 0);
            }

            /// <summary>
            /// Scans the table in order and returns the standard type for the first entry whose
            /// array contains the name, based on the name's position in that array. Example:
            /// "Gelöschte Elemente" matches German at index 3, which is DeletedItems. Null, empty
            /// or whitespace input returns None without scanning.
            /// </summary>
            internal static MigrationStandardFolderType GetFolderType(string folderName)
            {
                if (string.IsNullOrWhiteSpace(folderName))
                {
                    return MigrationStandardFolderType.None;
                }
                foreach (var info in FoldersInfo)
                {
                    if (info.HasMatchingName(folderName))
                    {
                        // Finds the index again using an invariant-culture case-insensitive
                        // comparison. If nothing in this entry matches that way, the outer loop
                        // moves on to the next entry rather than returning.
                        for (int i = 0; i < info._folderNames.Length; i++)
                        {
                            if (info._folderNames[i].Equals(folderName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                switch (i)
                                {
                                    case (int)FolderName.Inbox:
                                        return MigrationStandardFolderType.Inbox;
                                    case (int)FolderName.Drafts:
                                        return MigrationStandardFolderType.Drafts;
                                    case (int)FolderName.SentItems:
                                        return MigrationStandardFolderType.SentItems;
                                    case (int)FolderName.DeletedItems:
                                        return MigrationStandardFolderType.DeletedItems;
                                    case (int)FolderName.JunkEmail:
                                        return MigrationStandardFolderType.JunkEmail;
                                    case (int)FolderName.Notes:
                                        return MigrationStandardFolderType.Notes;
                                    // Reached only if an array holds more than six names, since
                                    // indexes 0 to 5 all have cases.
                                    default:
                                        return MigrationStandardFolderType.None;
                                }
                            }
                        }
                    }
                }
                // No entry contained the name.
                return MigrationStandardFolderType.None;
            }
            /// <summary>
            /// Returns the label given at construction, for example "German", so an entry prints as
            /// its language.
            /// </summary>
            public override string ToString()
            {
                return _name;
            }
        }
    }
}
