/*
 * Turns a browser-extension scan report and a browser-policy report into one verdict, then renders
 * that verdict as notice strings, a tunnel diagnosis, a log line and a telemetry event. Decide is
 * the entry point: managed-browser policy outranks everything, an unscanned report gives Unknown
 * with a reason, and otherwise the culprit is the newest enabled proxy-holding extension that is
 * not on the harmless list. The other methods only read the verdict, and most of them branch on
 * its Holder. The text helpers build user-facing phrases, while the wire helpers reduce ids,
 * profile names and browser slugs to short, restricted tokens before logging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cydatra.Core {
    public static class BrowserExtensionPolicy {
        /// <summary>
        /// Every code returned by Code starts with this prefix, and IsMine recognizes diagnoses
        /// from this class only by that StartsWith check, so both must change together.
        /// </summary>
        private const string CodePrefix = "BrowserExt";

        public const string NoticeText = "Сайты в браузере идут мимо Cydatra";

        public const string NoticeHintFirst = "В браузере работает другой VPN.";

        public const string NoticeHintSecond = "Выключите его, иначе Cydatra не откроет сайты.";

        /// <summary>
        /// The concatenation is done at compile time: the first hint, one space, then the second
        /// hint.
        /// </summary>
        public const string NoticeHint = NoticeHintFirst + " " + NoticeHintSecond;

        public const string NoticePolicyText = "Браузер настроен обходить Cydatra";

        public const string NoticePolicyHintFirst = "Так задано правилами этого компьютера.";

        public const string NoticePolicyHintSecond = "Нажмите — расскажем, что делать.";

        public const string NoticePolicyHint = NoticePolicyHintFirst + " " + NoticePolicyHintSecond;

        public const string NoticeFixedText = "Готово";

        public const string NoticeFixedHint = "Браузер снова работает через Cydatra";

        /// <summary>
        /// The browser name from BrowserName, already in the prepositional case, is appended
        /// directly after this prefix.
        /// </summary>
        public const string NoticeActionOffPrefix = "Выключить в ";

        public const string NoticeActionWhere = "Где выключить";

        public const string NoticeActionPolicy = "Что делать";

        /// <summary>
        /// ShortReason and FixedNote go into both diagnoses Describe builds, whether or not the
        /// problem is already fixed.
        /// </summary>
        private const string ShortReason = "в браузере работает другой VPN";

        private const string FixedNote = "Готово — браузер снова работает через Cydatra.";

        // Сколько не прочитанных профилей класть в журнал.
        private const int MaxUnreadLines = 8;

        /// <summary>
        /// Picks the action button label: Policy gets the policy label, and Extension gets either
        /// the off-in-browser label or the generic where-to-turn-off label. A null verdict or any
        /// other holder returns null, meaning no action is offered.
        /// </summary>
        public static string NoticeActionFor(BrowserExtensionVerdict verdict) {
            if (verdict == null) {
                return null;
            }
            if (verdict.Holder == BrowserProxyHolder.Policy) {
                return NoticeActionPolicy;
            }
            if (verdict.Holder != BrowserProxyHolder.Extension) {
                return null;
            }
            return LaunchesBrowser(verdict)
                ? NoticeActionOffPrefix + BrowserName(verdict.Culprit)
                : NoticeActionWhere;
        }

        /// <summary>
        /// True only for an extension culprit whose browser slug BrowserTitle recognizes. An
        /// unlisted slug gives false, so NoticeActionFor falls back to the generic label instead of
        /// naming a browser.
        /// </summary>
        public static bool LaunchesBrowser(BrowserExtensionVerdict verdict) {
            return verdict != null
                && verdict.Holder == BrowserProxyHolder.Extension
                && verdict.Culprit != null
                && BrowserTitle(verdict.Culprit.Browser) != null;
        }

        /// <summary>
        /// Only Policy switches the text; Extension, None, Unknown and a null verdict all get the
        /// extension wording.
        /// </summary>
        public static string NoticeTextFor(BrowserExtensionVerdict verdict) {
            return verdict != null && verdict.Holder == BrowserProxyHolder.Policy ? NoticePolicyText : NoticeText;
        }

        /// <summary>
        /// Outside Policy, the first half is tailored by NoticeHintFirstFor and the fixed second
        /// hint is joined after one space.
        /// </summary>
        public static string NoticeHintFor(BrowserExtensionVerdict verdict) {
            return verdict != null && verdict.Holder == BrowserProxyHolder.Policy
                ? NoticePolicyHint
                : NoticeHintFirstFor(verdict) + " " + NoticeHintSecond;
        }

        // Имя узнанного дополнения попадает в строку, только если фраза целиком не длиннее NoticeHintFirstMaxChars.
        public static string NoticeHintFirstFor(BrowserExtensionVerdict verdict) {
            // A culprit is used only when the holder is Extension; in every other case the generic
            // first hint is returned.
            var culprit = verdict != null && verdict.Holder == BrowserProxyHolder.Extension ? verdict.Culprit : null;
            if (culprit == null) {
                return NoticeHintFirst;
            }
            string line = "В " + BrowserName(culprit) + " работает другой VPN";
            // The extension's own name is used only when its id is on the known list. A null name,
            // or one that trims to empty, leaves name empty and gives the plain sentence.
            string name = IsKnownExtension(culprit.Id) && culprit.Name != null ? culprit.Name.Trim() : string.Empty;
            if (name.Length > 0) {
                string named = line + ": «" + name + "».";
                // The named form is the base line plus the name plus five characters. The base
                // line is 22 characters plus the browser title, so a six-letter title allows names
                // up to 13 characters; a 15-character prepositional form allows only 4.
                if (named.Length <= NoticeHintFirstMaxChars) {
                    return named;
                }
            }
            return line + ".";
        }

        /// <summary>
        /// The limit is measured by string.Length, which counts UTF-16 code units, and it includes
        /// the quotes and the final period.
        /// </summary>
        public const int NoticeHintFirstMaxChars = 46;

        /// <summary>
        /// Trims the id before the case-insensitive lookup, whereas SlugFor and HarmlessSlugFor
        /// look up the id exactly as given.
        /// </summary>
        internal static bool IsKnownExtension(string extensionId) {
            return !string.IsNullOrEmpty(extensionId) && KnownSlugs.ContainsKey(extensionId.Trim());
        }

        /// <summary>
        /// Fixed text that ignores any verdict, joined with CRLF; NoticeTipFor builds the same
        /// shape for a specific verdict.
        /// </summary>
        public static readonly string NoticeTip = NoticeText + "\r\n" + NoticeHint;

        /// <summary>
        /// Only an Extension holder warns; Policy, None, Unknown and a null verdict do not.
        /// </summary>
        public static bool NoticeWarns(BrowserExtensionVerdict verdict) {
            return verdict != null && verdict.Holder == BrowserProxyHolder.Extension;
        }

        /// <summary>
        /// Holds the same content as NoticeHintFor, but as two separate lines for layouts that
        /// place them apart.
        /// </summary>
        public static string[] NoticeHintLinesFor(BrowserExtensionVerdict verdict) {
            return verdict != null && verdict.Holder == BrowserProxyHolder.Policy
                ? new[] { NoticePolicyHintFirst, NoticePolicyHintSecond }
                : new[] { NoticeHintFirstFor(verdict), NoticeHintSecond };
        }

        internal static string HeadlineFor(BrowserExtensionVerdict verdict) {
            return verdict != null && verdict.Holder == BrowserProxyHolder.Policy
                ? "Браузер обходит VPN"
                : "Другой VPN в браузере";
        }

        /// <summary>
        /// Joins the per-verdict text and hint with CRLF, so the policy and extension tips differ
        /// exactly as those two methods do.
        /// </summary>
        public static string NoticeTipFor(BrowserExtensionVerdict verdict) {
            return NoticeTextFor(verdict) + "\r\n" + NoticeHintFor(verdict);
        }

        /// <summary>
        /// Built once during type initialization and never changed afterwards; several ids map to
        /// the same slug.
        /// </summary>
        private static readonly Dictionary<string, string> KnownSlugs = BuildKnownSlugs();

        /// <summary>
        /// Entries here are excluded from culprit selection, from Holders counting and from
        /// Culprit's pool, and they are reported only through Benign.
        /// </summary>
        private static readonly Dictionary<string, string> HarmlessSlugs = BuildHarmlessSlugs();

        // Идентификатор дополнения (Chromium или Firefox) → короткое слово для журнала.
        private static Dictionary<string, string> BuildKnownSlugs() {
            // OrdinalIgnoreCase makes lookups ignore the case of the id. The index initializer
            // uses the indexer setter, so a repeated key replaces the earlier slug rather than
            // throwing.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                ["omghfjlpggmjjaagoclmmobgdodcjboh"] = "browsec",
                ["fjnehcbecaggobjholekjijaaekbnlgj"] = "browsec",
                ["gkojfkhlekighikafcpjkiklfbnlmeio"] = "hola",
                ["eibinhpjpbkmjeohlclnebmkhdfehpbf"] = "hola",
                ["majdfhpaihoncoakbjgbdhglocklcgno"] = "veepn",
                ["panammoooggmlehahpcjckcncfeffcoi"] = "veepn",
                ["fjoaledfpmneenckfbpdfhkmimnjocfa"] = "nordvpn",
                ["fphgeikpdcdcheaochkhldmnfblfogla"] = "nordvpn",
                ["hnmpcagpplmpfojmgmnngilcnanddlhb"] = "windscribe",
                ["dkkdbpgldnmkhcliffjpajcfdjkcaddf"] = "windscribe",
                ["eppiocemhmnlbhjplcgkofciiegomcon"] = "urbanvpn",
                ["nimlmejbmnecnaghgmbahmbaddhjbecg"] = "urbanvpn",
                ["bihmplhobchoageeokmgbdihknkjbknd"] = "touchvpn",
                ["ighhnpmaabelnfcbbkijikgghajbiaml"] = "touchvpn",
                ["hipncndjamdcmphkgngojegjblibadbe"] = "planetvpn",
                ["eeebmbjgheefdiedpldnnmeaebkhhjfg"] = "planetvpn",
                ["fhggeljlcambnphlgjbgnenndddhldkg"] = "planetvpn",
                ["iibgamnboldgknjoighigjajflgcmfeh"] = "planetvpn",
                ["oofgbpoabipfcfjapgnbbjjaenockbdp"] = "setupvpn",
                ["okhjkpgblgdjappgfgakbcecdblgffcl"] = "setupvpn",
                ["mjnbclmflcpookeapghfhapeffmpodij"] = "ultrasurf",
                ["nbcojefnccbanplpoffopkoepjmhgdgh"] = "hoxx",
                ["mmkgibaofkehmmnbcfleonelhenlgcbc"] = "hoxx",
                ["gjknjjomckknofjidppipffbpoekiipm"] = "betternet",
                ["nlbejmccbhkncgokjcmghpfloaajcffj"] = "hotspotshield",
                ["hhdobjgopfphlmjbmnpglhfcgppchgje"] = "adguardvpn",
                ["bkcoaehlnhbggcbmohegigjfgfdiihmp"] = "adguardvpn",
                ["pphgdbgldlmicfdkhondlafkiomnelnk"] = "1clickvpn",
                ["deopfbighgnpgfmhjeccdifdmhcjckoe"] = "1clickvpn",
                ["pmogomcckhjhjndmcgjchnfoalglganm"] = "1clickvpn",
                ["gaidoampbkcknofoejhnhbhbhhifgdop"] = "censortracker",
                ["jefnljneijhahhfffilpmfpofhgigkhd"] = "antizapret",
                ["pfnededegaaopdmhkdmcofjmoldfiped"] = "switchyomega",
                ["padekgcemlokbadohgkifijomclgjgif"] = "switchyomega",
                ["dmaldhchmoafliphkijbfhaomcgglmgd"] = "switchyomega",
                ["fnbemgdobbciiofjfaoaajboakejkdbo"] = "switchyomega",
                ["gcknhkkoolaabfmlnjonogaaifnjlfnp"] = "foxyproxy",
                ["flcnoalcefgkhkinjkffipfdhglnpnem"] = "foxyproxy",
                ["omdakjcmkglenbhjadbccaookpfjihpa"] = "tunnelbear",
                ["ogemdakneofkpppkcfkgmbiopdpioipj"] = "tunnelbear",
                ["kpiecbcckbofpmkkkdibbllpinceiihk"] = "dotvpn",
                ["ffbkglfijbcbgblgflchnbphjdllaogb"] = "cyberghost",
                ["ailoabdmgclmfmhdagmlohpjlbpffblp"] = "surfshark",
                ["jkhapebnlgocjncbbfccgiepjlghehmj"] = "surfshark",
                ["jplgfhpmjnbigmhklmmbgecoobifkmpa"] = "protonvpn",
                ["fgddmllnllkalaagkghckoinaemmogpe"] = "expressvpn",
                ["efjpcfdfbddknjbfjhbamlmmbpkgejfi"] = "vpnunlimited",
                ["fdcgdnkidjaadafnichfpabhfomcebme"] = "zenmate",
                ["apbcbecdpjefgklcokinpapmmdekecah"] = "ninjavpn",
                ["pooljnboifbodgifngpppfklhifechoe"] = "geoproxy",
                ["lngglfhbndlkgiplfjnnnjanimbopamb"] = "nethealer",
                ["npgcnondjocldhldegnakemclmfkngch"] = "runetbypass",
                ["gnknjnebjldmkpmlhjipalimhjofpgho"] = "runetbypass",
                ["epkcfhiniijndongcpclcfogmbpphfga"] = "streamtube",
                ["jddgbeighonaipjikdnfdpiefhoomlae"] = "uboost",
                ["browsec@browsec.com"] = "browsec",
                ["{94ed9bbf-a1e2-4e58-81ae-cd16dad818d8}"] = "veepn",
                ["nordvpnproxy@nordvpn.com"] = "nordvpn",
                ["@windscribeff"] = "windscribe",
                ["{1935b298-ac62-11ec-b909-0242ac120002}"] = "planetvpn",
                ["@setupvpncom"] = "setupvpn",
                ["@hoxx-vpn"] = "hoxx",
                ["{a871656a-91f6-402c-912b-6291197b9c49}"] = "betternet",
                ["adguard-vpn@adguard.com"] = "adguardvpn",
                ["{5d0d1f87-5991-42d3-98c3-54878ead1ed1}"] = "censortracker",
                ["foxyproxy@addon-author.example"] = "foxyproxy",
                ["foxyproxy-basic@addon-author.example"] = "foxyproxy",
                ["browser@tunnelbear.com"] = "tunnelbear",
                ["vpn@proton.ch"] = "protonvpn",
                ["firefox-addon@expressvpn.com"] = "expressvpn",
                ["firefox-webext@zenmate.com"] = "zenmate",
                ["{290ce447-2abb-4d96-8384-7256dd4a1c43}"] = "runetbypass",
                ["youtube-rocket@example.org"] = "ytrocket",
                ["youtube_unblock@blog-author.example"] = "ytunblock",
                ["{ab9b3872-e792-457a-a14d-57b754d3a3f3}"] = "ytfree",
                ["senkoproxy@addon-dev.example"] = "meguminproxy",
                ["bjkibipmicfkjnjmjpifhdbkcdjinncp"] = "ytfree",
                ["akcocjjpkmlniicdeemdceeajlmoabhg"] = "1vpn",
                ["bnlofglpdlboacepdieejiecfbfpmhlb"] = "turbovpn",
                ["jjamjdcplblidepbbgkmlfdobljgbblc"] = "hypertube",
                ["ojoiohfkfnfkdcmccickjhkmcdgeeifl"] = "vpnonline",
                ["dknfpcdpbkjijldegonllfnnfhabjpde"] = "browsec",
                ["fddjpichkajmnkjhcmpbbjdmmcodnkej"] = "rutracker"
            };
        }

        // Дополнения, которые держат настройки прокси, но сайты мимо VPN не уводят.
        private static Dictionary<string, string> BuildHarmlessSlugs() {
            // The same case-insensitive comparer is used as in the known list.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                ["acbchkahfmndkenefkcklofjmipghjjp"] = "rutoken"
            };
        }

        /// <summary>
        /// Returns null for a null, empty or unlisted id, and the id is not trimmed. A null result
        /// is how Decide and SeniorHolder decide that an extension counts against the user.
        /// </summary>
        internal static string HarmlessSlugFor(string extensionId) {
            string slug;
            if (string.IsNullOrEmpty(extensionId) || !HarmlessSlugs.TryGetValue(extensionId, out slug)) {
                return null;
            }
            return slug;
        }

        /// <summary>
        /// The known list is checked first, then the harmless list, then the literal "unknown".
        /// Callers compare against "unknown", so a harmless slug is reported as a known extension.
        /// </summary>
        internal static string SlugFor(string extensionId) {
            string slug;
            if (!string.IsNullOrEmpty(extensionId) && KnownSlugs.TryGetValue(extensionId, out slug)) {
                return slug;
            }
            return HarmlessSlugFor(extensionId) ?? "unknown";
        }

        // Идентификатор уходит в журнал только если он похож на настоящий: 32 буквы Chromium или {guid}/адрес Firefox.
        internal static string WireExtensionId(string id) {
            // A null result means the caller omits ext_id entirely; ids longer than 64 characters
            // are never logged.
            if (string.IsNullOrEmpty(id) || id.Length > 64) {
                return null;
            }
            // Only exactly 32 characters, all letters a–p in either case, take this path, and the
            // id is logged in lower case.
            if (id.Length == 32 && IsChromiumId(id)) {
                return id.ToLowerInvariant();
            }
            // Requires length above 2, so "{}" alone is not treated as braced. Without braces, an
            // '@' is the only other way through.
            bool braced = id.Length > 2 && id[0] == '{' && id[id.Length - 1] == '}';
            if (!braced && id.IndexOf('@') < 0) {
                return null;
            }
            foreach (char c in id) {
                bool allowed = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '@' || c == '.' || c == '_' || c == '-' || c == '{' || c == '}';
                if (!allowed) return null;
            }
            return id;
        }

        /// <summary>
        /// Checks only the alphabet; the caller has already required exactly 32 characters.
        /// </summary>
        private static bool IsChromiumId(string id) {
            foreach (char c in id) {
                if (!((c >= 'a' && c <= 'p') || (c >= 'A' && c <= 'P'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Precondition: when extensions is not null, its Unread list must be non-null, and if it
        /// was scanned, its Findings list must be non-null too. Both are enumerated directly.
        /// </summary>
        public static BrowserExtensionVerdict Decide(BrowserExtensionReport extensions, BrowserPolicyReport policy) {
            var verdict = new BrowserExtensionVerdict();
            // The counters are copied before any branch, so Policy and Unknown verdicts still
            // carry scan statistics for WireLine and Event.
            if (extensions != null) {
                verdict.ProfilesSeen = extensions.ProfilesSeen;
                verdict.ProfilesFailed = extensions.ProfilesFailed;
                verdict.ElapsedMs = extensions.ElapsedMs;
                verdict.Browsers = extensions.BrowsersSeen;
                // Null entries are dropped here, so later readers of Unread only have to skip
                // nulls that were added elsewhere.
                foreach (var item in extensions.Unread) {
                    if (item != null) {
                        verdict.Unread.Add(item);
                    }
                }
            }
            // Any managed browser wins, even if an extension holds the proxy. This early return
            // leaves Culprit, Benign, Holders, Candidates and Why unset.
            if (policy != null && (policy.ChromeManaged || policy.EdgeManaged || policy.FirefoxManaged)) {
                verdict.Holder = BrowserProxyHolder.Policy;
                return verdict;
            }
            // The reasons are checked in order: no report at all means Crashed, zero browsers
            // means NoBrowsers, any failed profile means ReadFailed, and otherwise the scan found
            // no profiles.
            if (extensions == null || !extensions.Scanned) {
                verdict.Holder = BrowserProxyHolder.Unknown;
                if (extensions == null) {
                    verdict.Why = BrowserCheckWhy.Crashed;
                } else if (extensions.BrowsersSeen == 0) {
                    verdict.Why = BrowserCheckWhy.NoBrowsers;
                } else if (extensions.ProfilesFailed > 0) {
                    verdict.Why = BrowserCheckWhy.ReadFailed;
                } else {
                    verdict.Why = BrowserCheckWhy.NoProfiles;
                }
                return verdict;
            }
            // Culprit and Benign are picked from separate pools, so a harmless holder can never
            // become the culprit, and Benign is only logged.
            verdict.Culprit = Culprit(extensions.Findings);
            verdict.Benign = HarmlessHolder(extensions.Findings);
            var holders = new List<string>();
            foreach (var finding in extensions.Findings) {
                if (finding == null) continue;
                // A candidate can route traffic but holds nothing right now; it is only counted
                // and mentioned in WhyText.
                if (finding.Enabled && finding.DeclaresProxy && !finding.HoldsProxy) {
                    verdict.Candidates++;
                }
                // Counts distinct browser-plus-profile pairs, not extensions. For example, two
                // holders in one profile and one in another give Holders = 2. The pool matches the
                // one Culprit searches: enabled, holding and not harmless, whether active or not.
                if (finding.Enabled && finding.HoldsProxy && HarmlessSlugFor(finding.Id) == null) {
                    string key = finding.Browser + " " + finding.Profile;
                    if (!holders.Contains(key)) {
                        holders.Add(key);
                    }
                }
            }
            verdict.Holders = holders.Count;
            // Without a culprit, failed profiles make the result Unknown rather than None, because
            // an unread profile could still hide a holder. Why is not set on this path.
            if (verdict.Culprit != null) {
                verdict.Holder = BrowserProxyHolder.Extension;
            } else if (extensions.ProfilesFailed > 0) {
                verdict.Holder = BrowserProxyHolder.Unknown;
            } else {
                verdict.Holder = BrowserProxyHolder.None;
            }
            return verdict;
        }

        // Сначала среди активных, потом среди остальных.
        internal static BrowserExtensionFinding Culprit(List<BrowserExtensionFinding> findings) {
            if (findings == null) {
                return null;
            }
            // An active holder beats any inactive one, even a newer one. Only when no active
            // holder exists is the newest enabled inactive holder chosen.
            return SeniorHolder(findings, true, false) ?? SeniorHolder(findings, false, false);
        }

        internal static string HarmlessHolder(List<BrowserExtensionFinding> findings) {
            if (findings == null) {
                return null;
            }
            // Uses the same active-first search as Culprit, but restricted to harmless entries,
            // and returns the slug rather than the finding.
            var holder = SeniorHolder(findings, true, true) ?? SeniorHolder(findings, false, true);
            return holder == null ? null : HarmlessSlugFor(holder.Id);
        }

        // Последний обновлённый из держащих прокси; при равенстве — по идентификатору.
        private static BrowserExtensionFinding SeniorHolder(List<BrowserExtensionFinding> findings, bool activeOnly, bool harmless) {
            // The harmless flag chooses which side of the list to search. The result does not
            // depend on list order, except for findings with equal UpdatedAt and identical ids.
            BrowserExtensionFinding senior = null;
            foreach (var finding in findings) {
                if (finding == null || !finding.Enabled || !finding.HoldsProxy) continue;
                if (activeOnly && !finding.Active) continue;
                if ((HarmlessSlugFor(finding.Id) != null) != harmless) continue;
                // The later UpdatedAt wins. On a tie, the ordinally larger id wins, so with equal
                // times "b..." beats "a...".
                if (senior == null
                    || finding.UpdatedAt > senior.UpdatedAt
                    || (finding.UpdatedAt == senior.UpdatedAt && string.CompareOrdinal(finding.Id, senior.Id) > 0)) {
                    senior = finding;
                }
            }
            return senior;
        }

        public static TunnelDiagnosis Describe(BrowserExtensionVerdict verdict, bool fixedNow) {
            // The fixed variant reports success and asks only for a recheck, with no address,
            // browser or profile. It keeps Code(verdict), so IsMine still recognizes it.
            if (fixedNow) {
                return new TunnelDiagnosis(
                    TunnelBlockReason.None,
                    true,
                    "Браузер снова идёт через VPN",
                    "Другого VPN в браузере больше нет — сайты открываются через Cydatra.",
                    "Ничего делать не нужно.",
                    TunnelFixKind.Recheck,
                    null,
                    ShortReason,
                    FixedNote,
                    Code(verdict),
                    null,
                    null);
            }
            // Only an Extension holder gets FixBrowserExtensions; every other holder, and a null
            // verdict, gets FixBrowserPolicy.
            return new TunnelDiagnosis(
                TunnelBlockReason.None,
                false,
                HeadlineFor(verdict),
                WhyText(verdict),
                ActionText(verdict),
                verdict != null && verdict.Holder == BrowserProxyHolder.Extension
                    ? TunnelFixKind.FixBrowserExtensions
                    : TunnelFixKind.FixBrowserPolicy,
                AddressForCulprit(verdict),
                ShortReason,
                FixedNote,
                Code(verdict),
                CulpritBrowser(verdict),
                CulpritProfile(verdict));
        }

        /// <summary>
        /// Returns null when there is no culprit. The extension's own page is preferred, and the
        /// general extensions address is used whenever OwnPageFor returns null.
        /// </summary>
        internal static string AddressForCulprit(BrowserExtensionVerdict verdict) {
            BrowserExtensionFinding finding = verdict == null ? null : verdict.Culprit;
            if (finding == null) {
                return null;
            }
            return BrowserExtensionsPage.OwnPageFor(finding.Browser, finding.Id, finding.Popup)
                ?? BrowserExtensionsPage.AddressFor(finding.Browser, finding.Id);
        }

        internal static string CulpritBrowser(BrowserExtensionVerdict verdict) {
            var finding = verdict == null ? null : verdict.Culprit;
            return finding == null ? null : finding.Browser;
        }

        internal static string CulpritProfile(BrowserExtensionVerdict verdict) {
            var finding = verdict == null ? null : verdict.Culprit;
            return finding == null ? null : finding.Profile;
        }

        /// <summary>
        /// Matches by the ordinal code prefix alone, so any diagnosis whose code starts with the
        /// prefix counts, including the fixed variant from Describe.
        /// </summary>
        public static bool IsMine(TunnelDiagnosis diagnosis) {
            return diagnosis != null
                && diagnosis.Code != null
                && diagnosis.Code.StartsWith(CodePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null verdict and any holder not listed both map to the Unknown code.
        /// </summary>
        private static string Code(BrowserExtensionVerdict verdict) {
            if (verdict == null) {
                return CodePrefix + "Unknown";
            }
            switch (verdict.Holder) {
                case BrowserProxyHolder.Extension:
                    return CodePrefix + "Held";
                case BrowserProxyHolder.Policy:
                    return CodePrefix + "Policy";
                case BrowserProxyHolder.None:
                    return CodePrefix + "Clear";
                default:
                    return CodePrefix + "Unknown";
            }
        }

        internal static string WhyText(BrowserExtensionVerdict verdict) {
            // An Unknown verdict that still read some profiles and recorded unread ones gets a
            // partial-result message naming them. This check must come before the generic Unknown
            // text, which would otherwise catch it.
            if (verdict != null && verdict.Holder == BrowserProxyHolder.Unknown && verdict.ProfilesSeen > 0 && verdict.Unread.Count > 0) {
                return "VPN работает. В проверенных браузерах другого VPN нет, но настройки "
                    + UnreadNames(verdict)
                    + " прочитать не удалось — там мы не смотрели.";
            }
            if (verdict == null || verdict.Holder == BrowserProxyHolder.Unknown) {
                return "VPN работает, но проверить настройки браузера не удалось. Так бывает, когда Cydatra запущена от имени "
                    + "другой учётной записи Windows: тогда мы смотрим в чужие настройки, а не в ваши.";
            }
            if (verdict.Holder == BrowserProxyHolder.Policy) {
                return "Подключением браузера управляют правила администратора этого компьютера, "
                    + "и Cydatra их изменить не может.";
            }
            if (verdict.Holder == BrowserProxyHolder.None) {
                return "VPN работает, и подключением браузера никто посторонний не распоряжается.";
            }

            // Reached only for Extension. DisplayName, BrowserName and ProfileNote each accept a
            // null culprit, so a hand-built verdict without one still yields text.
            var first = verdict.Culprit;
            string name = DisplayName(first);
            string text = "В " + BrowserName(first) + ProfileNote(first) + " включено дополнение " + name
                + ". Оно само отправляет часть сайтов через свой сервер — поэтому через Cydatra они могут не работать.";
            if (verdict.Holders > 1) {
                // The culprit's own profile is one of the counted pairs, so it is subtracted.
                // Holders = 3 gives "in 2 more profiles", and exactly one remaining profile uses
                // the singular sentence.
                int more = verdict.Holders - 1;
                text += "\r\n\r\n" + (more == 1
                    ? "Ещё в одном профиле браузера стоит похожее дополнение"
                    : "Ещё в " + more.ToString(CultureInfo.InvariantCulture) + " профилях браузеров стоит похожее дополнение")
                    + " — когда выключите это, покажем следующее.";
            }
            if (verdict.Candidates > 0) {
                text += "\r\n\r\nПохожих дополнений: ещё " + verdict.Candidates.ToString(CultureInfo.InvariantCulture) + ". Сейчас они не мешают.";
            }
            // Names the unread profiles when any were recorded; otherwise a generic
            // part-of-profiles phrase is used.
            if (verdict.ProfilesFailed > 0) {
                text += "\r\n\r\n" + (verdict.Unread.Count > 0
                    ? "Настройки " + UnreadNames(verdict) + " прочитать не удалось"
                    : "Часть профилей браузера прочитать не удалось")
                    + " — список может быть неполным.";
            }
            return text;
        }

        private static string ProfileNote(BrowserExtensionFinding finding) {
            string profile = finding == null ? null : finding.Profile;
            // The default profile and an empty name add nothing, so the common single-profile case
            // reads as just the browser.
            if (string.IsNullOrEmpty(profile) || string.Equals(profile, "Default", StringComparison.OrdinalIgnoreCase)) {
                return string.Empty;
            }
            return " (профиль «" + profile + "»)";
        }

        // До трёх названий, остальное — «и ещё …»
        internal static string UnreadNames(BrowserExtensionVerdict verdict) {
            // Labels are de-duplicated, so two unread entries for the same browser and profile
            // appear once. A browser slug BrowserTitle does not know falls back to a generic word.
            var names = new List<string>();
            if (verdict != null) foreach (var item in verdict.Unread) {
                if (item == null) continue;
                string browser = BrowserTitle(item.Browser) ?? "браузера";
                string name = item.Profile;
                string label = string.IsNullOrEmpty(name) || string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
                    ? browser
                    : browser + " (профиль «" + name + "»)";
                if (!names.Contains(label)) names.Add(label);
            }
            // An empty or null Unread list still yields a readable phrase instead of an empty gap
            // in the sentence.
            if (names.Count == 0) {
                return "части профилей браузера";
            }
            const int Shown = 3;
            // With five distinct labels, the first three are listed and "and 2 more" is appended.
            var shown = names.Count <= Shown ? names : names.GetRange(0, Shown);
            string text = string.Join(", ", shown.ToArray());
            if (names.Count > Shown) {
                text += " и ещё " + (names.Count - Shown).ToString(CultureInfo.InvariantCulture);
            }
            return text;
        }

        /// <summary>
        /// Unknown, None and a null verdict all get the same prompt to check the site and recheck.
        /// </summary>
        internal static string ActionText(BrowserExtensionVerdict verdict) {
            if (verdict != null && verdict.Holder == BrowserProxyHolder.Extension) {
                return "Выключите его в браузере — мы заметим это сами в течение минуты.";
            }
            if (verdict != null && verdict.Holder == BrowserProxyHolder.Policy) {
                return "Если компьютер ваш — откройте в браузере страницу правил. "
                    + "Если рабочий — правила снимает тот, кто их поставил: администратор этого компьютера.";
            }
            return "Проверьте, открывается ли нужный сайт, и нажмите «Проверить ещё раз».";
        }

        internal static string DisplayName(BrowserExtensionFinding finding) {
            // A null or empty name gives a generic phrase, and a real name is wrapped in
            // guillemets.
            return finding == null || string.IsNullOrEmpty(finding.Name)
                ? "неизвестное дополнение"
                : "«" + finding.Name + "»";
        }

        // Название браузера в предложном падеже.
        internal static string BrowserName(BrowserExtensionFinding finding) {
            string slug = finding == null ? null : finding.Browser;
            // Only the "yandex" slug needs its own declined form. Other titles are used unchanged,
            // and an unknown slug gives a generic word.
            return slug == "yandex" ? "Яндекс Браузере" : BrowserTitle(slug) ?? "браузере";
        }

        /// <summary>
        /// Matches slugs exactly, so case matters. A null result is what LaunchesBrowser and
        /// UnreadNames treat as an unrecognized browser.
        /// </summary>
        public static string BrowserTitle(string slug) {
            switch (slug) {
                case "chrome":  return "Chrome";
                case "edge":    return "Edge";
                case "yandex":  return "Яндекс Браузер";
                case "firefox": return "Firefox";
                case "opera":   return "Opera";
                case "operagx": return "Opera GX";
                case "brave":   return "Brave";
                case "vivaldi": return "Vivaldi";
                default:        return null;
            }
        }

        // Строка диагностики для журнала.
        public static string WireLine(BrowserExtensionVerdict verdict) {
            if (verdict == null) {
                // Keeps the same field set and order as the normal line, so log parsing does not
                // need a special case for a missing verdict.
                return "browser_ext holder=unknown ext=none why=crash src=session browsers=0 cand=0 profiles=0 failed=0 ms=0";
            }
            var culprit = verdict.Culprit;
            // An extension counts as known when SlugFor returns anything but "unknown", including
            // harmless slugs.
            string slug = culprit == null ? null : SlugFor(culprit.Id);
            bool known = culprit != null && !string.Equals(slug, "unknown", StringComparison.Ordinal);
            string line = "browser_ext holder=" + HolderWord(verdict.Holder)
                + " ext=" + (culprit == null ? "none" : known ? "known" : "unknown");
            if (culprit != null) {
                line += " ext_slug=" + slug;
                // A raw id is logged only for an unrecognized extension, and only when
                // WireExtensionId accepts it; otherwise ext_id is left out.
                if (!known) {
                    string wire = WireExtensionId(culprit.Id);
                    if (wire != null) {
                        line += " ext_id=" + wire;
                    }
                }
                // browser, active and holders appear only when there is a culprit, so lines
                // without an extension are shorter.
                line += " browser=" + BrowserWord(culprit.Browser) + " active=" + (culprit.Active ? "1" : "0")
                    + " holders=" + verdict.Holders.ToString(CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrEmpty(verdict.Benign)) {
                line += " benign=" + verdict.Benign;
            }
            // The tail fields are always present in this fixed order, and counts use the invariant
            // culture so the digits never depend on locale.
            return line
                + " why=" + WhyWord(verdict.Why)
                + " src=" + SourceWord(verdict.Source)
                + " browsers=" + verdict.Browsers.ToString(CultureInfo.InvariantCulture)
                + " cand=" + verdict.Candidates.ToString(CultureInfo.InvariantCulture)
                + " profiles=" + verdict.ProfilesSeen.ToString(CultureInfo.InvariantCulture)
                + " failed=" + verdict.ProfilesFailed.ToString(CultureInfo.InvariantCulture)
                + " ms=" + verdict.ElapsedMs.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces at most MaxUnreadLines lines, and null entries are skipped without using up the
        /// limit. Ten unread profiles give eight lines.
        /// </summary>
        public static List<string> UnreadLines(BrowserExtensionVerdict verdict) {
            var lines = new List<string>();
            if (verdict == null) {
                return lines;
            }
            foreach (var item in verdict.Unread) {
                if (item == null) continue;
                if (lines.Count >= MaxUnreadLines) {
                    break;
                }
                lines.Add("browser_ext_unread browser=" + BrowserWord(item.Browser) + " profile=" + ProfileWord(item.Profile));
            }
            return lines;
        }

        // Имя профиля для журнала: только известные формы, всё прочее — «other».
        internal static string ProfileWord(string profile) {
            // A null profile means the browser root and "*" means all profiles; both are checked
            // before SafeProfileName is called.
            if (profile == null) {
                return "root";
            }
            if (profile == "*") {
                return "all";
            }
            string safe = BrowserExtensionScan.SafeProfileName(profile);
            if (safe == null) {
                return "other";
            }
            if (string.Equals(safe, "Default", StringComparison.OrdinalIgnoreCase)) {
                return "default";
            }
            // "Profile 12" becomes profile_12. "Profile 1234" has more than three digits and
            // "Profile x" is not numeric, so both go on to the switch and end as other.
            if (safe.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) {
                string digits = safe.Substring("Profile ".Length);
                if (digits.Length >= 1 && digits.Length <= 3 && digits.All(ch => ch >= '0' && ch <= '9')) {
                    return "profile_" + digits;
                }
            }
            // Only the listed names survive, with hyphens turned into underscores; any other name
            // is logged as other.
            switch (safe.ToLowerInvariant()) {
                case "default-release":   return "default_release";
                case "default-esr":       return "default_esr";
                case "default-beta":      return "default_beta";
                case "default-nightly":   return "default_nightly";
                case "default-default":   return "default_default";
                case "dev-edition-default": return "dev_edition_default";
                default:                  return "other";
            }
        }

        /// <summary>
        /// Carries the same fields as WireLine except ext_id, active, holders and benign. A null
        /// verdict yields only holder=unknown and ext=none.
        /// </summary>
        public static TelemetryEvent Event(BrowserExtensionVerdict verdict) {
            var culprit = verdict == null ? null : verdict.Culprit;
            string eventSlug = culprit == null ? null : SlugFor(culprit.Id);
            bool eventKnown = culprit != null && !string.Equals(eventSlug, "unknown", StringComparison.Ordinal);
            var data = new Dictionary<string, string> {
                ["holder"] = HolderWord(verdict == null ? BrowserProxyHolder.Unknown : verdict.Holder),
                ["ext"] = culprit == null ? "none" : eventKnown ? "known" : "unknown"
            };
            if (culprit != null) {
                data["ext_slug"] = eventSlug;
                data["browser"] = BrowserWord(culprit.Browser);
            }
            if (verdict != null) {
                data["cand"] = verdict.Candidates.ToString(CultureInfo.InvariantCulture);
                data["profiles"] = verdict.ProfilesSeen.ToString(CultureInfo.InvariantCulture);
                data["failed"] = verdict.ProfilesFailed.ToString(CultureInfo.InvariantCulture);
                data["ms"] = verdict.ElapsedMs.ToString(CultureInfo.InvariantCulture);
                data["browsers"] = verdict.Browsers.ToString(CultureInfo.InvariantCulture);
                data["why"] = WhyWord(verdict.Why);
                data["src"] = SourceWord(verdict.Source);
            }
            // Reading data["holder"] cannot throw, because holder is set in the initializer on
            // every path.
            return new TelemetryEvent {
                Type = "browser_ext",
                Level = "info",
                Message = "holder=" + data["holder"],
                Data = data
            };
        }

        /// <summary>
        /// BrowserCheckWhy values not listed, including an unset Why, map to "ok".
        /// </summary>
        public static string WhyWord(BrowserCheckWhy why) {
            switch (why) {
                case BrowserCheckWhy.NoBrowsers:  return "no_browsers";
                case BrowserCheckWhy.NoProfiles:  return "no_profiles";
                case BrowserCheckWhy.ReadFailed:  return "read_fail";
                case BrowserCheckWhy.Crashed:     return "crash";
                default:                          return "ok";
            }
        }

        /// <summary>
        /// Any source other than Recheck or Startup is logged as "session".
        /// </summary>
        public static string SourceWord(BrowserCheckSource source) {
            switch (source) {
                case BrowserCheckSource.Recheck: return "recheck";
                case BrowserCheckSource.Startup: return "startup";
                default:                         return "session";
            }
        }

        public static string HolderWord(BrowserProxyHolder holder) {
            switch (holder) {
                case BrowserProxyHolder.Extension: return "extension";
                case BrowserProxyHolder.Policy:    return "policy";
                case BrowserProxyHolder.None:      return "none";
                default:                           return "unknown";
            }
        }

        /// <summary>
        /// Folds one variant slug into its parent slug before validation, so both log under the
        /// same word.
        /// </summary>
        internal static string BrowserWord(string slug) => Word(slug == "operagx" ? "opera" : slug);

        internal static string Word(string slug) {
            // Only lowercase ASCII letters, digits and underscores are allowed, up to 24
            // characters; anything else becomes "unknown". An uppercase slug such as "Edge" is
            // therefore logged as unknown.
            if (string.IsNullOrEmpty(slug) || slug.Length > 24) {
                return "unknown";
            }
            foreach (char c in slug) {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return "unknown";
            }
            return slug;
        }
    }

    public sealed class BrowserRecheckDecision {
        public bool Keep;
        public bool Cleared;
        public string Why;
    }
}
