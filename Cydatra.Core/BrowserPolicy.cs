/*
 * Reads the proxy policies that Chrome, Edge and Firefox take from the registry into a
 * BrowserPolicyReport, then turns that report into a user-facing TunnelDiagnosis. Describe takes
 * three inputs: the report, the current tunnel diagnosis, and whether the browser is using the
 * proxy right now. Its Code strings all begin with one prefix, so IsMine can later recognise any
 * diagnosis built here. Registry read failures come back as null, so an unreadable value counts
 * the same as an unset one.
 */
using System;
using Microsoft.Win32;

namespace Cydatra.Core
{
	/// <summary>
	/// Which browsers carry a proxy setting that ISN'T the system one.
	/// </summary>
	public sealed class BrowserPolicyReport
	{
		public bool ChromeManaged;
		public bool EdgeManaged;
		public bool FirefoxManaged;

		/// <summary>
		/// A true Any is what decides which of the two explanations FindingsText gives.
		/// </summary>
		public bool Any { get { return ChromeManaged || EdgeManaged || FirefoxManaged; } }
	}

	/// <summary>
	/// What the installed browsers say, read from the proxy policy branches
	/// Chrome, Edge and Firefox watch. Both HKLM and HKCU are checked; either
	/// one is enough to mark the browser.
	/// </summary>
	public static class BrowserProxyPolicy
	{
		const string ChromePolicyPath = @"SOFTWARE\Policies\Google\Chrome";
		const string EdgePolicyPath = @"SOFTWARE\Policies\Microsoft\Edge";

		const string FirefoxPolicyPath = @"SOFTWARE\Policies\Mozilla\Firefox\Proxy";

		/// <summary>
		/// The literal the browser treats as "don't override the system".
		/// </summary>
		const string FollowsSystem = "system";

		/// <summary>
		/// Code(true) also starts with this prefix, so IsMine matches both codes.
		/// </summary>
		const string CodePrefix = "BrowserBypass";

		public const string Headline = "Похоже, браузер идёт мимо VPN";

		public const string NoticeText = Headline;

		const string FixedNote = "Готово: браузер пошёл через VPN.";

		const string ShortReason = "браузер не пользуется настройками прокси";

		public static BrowserPolicyReport Read()
		{
			// For each browser HKLM is checked before HKCU, and the HKCU read is skipped once HKLM
			// already marks it.
			return new BrowserPolicyReport
			{
				ChromeManaged = HasProxyRule(ChromePolicyPath),
				EdgeManaged = HasProxyRule(EdgePolicyPath),
				FirefoxManaged = HasFirefoxRule(),
			};
		}

		public static TunnelDiagnosis Describe(BrowserPolicyReport report,
			TunnelDiagnosis tunnel, bool usesProxyNow)
		{
			// Live evidence wins over the policy report: once the browser is seen using the proxy,
			// the diagnosis reads as resolved whatever the registry says.
			if (usesProxyNow)
			{
				return new TunnelDiagnosis(TunnelBlockReason.None, true,
					"Браузер идёт через VPN",
					"Браузер на этом компьютере снова пользуется настройками, которые включила Cydatra: его страницы идут через VPN.",
					"Ничего делать не нужно.",
					TunnelFixKind.Retry, null, ShortReason, FixedNote, Code(false), null, null);
			}

			var why = WhyText(report);

			// A null tunnel is treated like a usable one, so switching modes is offered as the
			// fix.
			if (tunnel == null || tunnel.Available)
			{
				return new TunnelDiagnosis(TunnelBlockReason.None, false,
					"Похоже, браузер идёт мимо VPN",
					why + " Выход есть, и он один на все возможные причины: режим «Весь трафик» настройки " +
					"прокси не трогает вовсе — он ведёт через VPN все программы сразу, и игнорировать " +
					"браузеру там нечего.",
					"Нажмите «Включить «Весь трафик»»: через VPN пойдут и браузеры, и Telegram, и игры, и почта. " +
					"Cydatra переключится и подключится сама.",
					TunnelFixKind.SwitchMode, null, ShortReason, FixedNote, Code(false), null, null);
			}

			// The tunnel's own reason, action, fix and link are carried over so the user repairs
			// what blocks full-traffic mode. A null tunnel.Code still yields
			// "BrowserBypassNoTunnel+".
			return new TunnelDiagnosis(tunnel.Reason, false,
				"Похоже, браузер идёт мимо VPN",
				why + " Выход здесь один — режим «Весь трафик»: он настройки прокси не трогает вовсе и " +
				"ведёт через VPN все программы сразу. Но на этом компьютере сейчас не поднимется и он: " +
				tunnel.Short + ". Починить можно как раз это.",
				tunnel.Action, tunnel.Fix, tunnel.Link, ShortReason, FixedNote,
				Code(true) + "+" + tunnel.Code, null, null);
		}

		public static bool IsMine(TunnelDiagnosis diagnosis)
		{
			// Ordinal StartsWith, so case must match exactly.
			return diagnosis != null && diagnosis.Code != null &&
				diagnosis.Code.StartsWith(CodePrefix, StringComparison.Ordinal);
		}

		static string Code(bool tunnelBlockedToo)
		{
			if (!tunnelBlockedToo) return CodePrefix;
			return "BrowserBypassNoTunnel";
		}

		static string WhyText(BrowserPolicyReport report)
		{
			return
				"Режим «Только браузер» работает через настройки прокси Windows: " +
				"Cydatra их включила, и Windows их приняла. А браузер ими не пользуется — " +
				"полторы минуты подряд он ходил в интернет сам, ни разу не обратившись к " +
				"Cydatra. Значит страницы у вас открываются без VPN, хотя программа " +
				"показывает «Подключено»." +
				" " + FindingsText(report);
		}

		/// <summary>
		/// The policy reason behind the bypass, or, when no policy was found,
		/// the sources that could not be checked from here.
		/// </summary>
		internal static string FindingsText(BrowserPolicyReport report)
		{
			// A null report gives an empty list here and then falls into the "could not find out"
			// branch.
			var managed = new System.Collections.Generic.List<string>();
			if (report != null && report.ChromeManaged) managed.Add("Chrome");
			if (report != null && report.EdgeManaged) managed.Add("Edge");
			if (report != null && report.FirefoxManaged) managed.Add("Firefox");

			var note = string.Empty;
			if (managed.Count > 0)
			{
				note = "На этом компьютере для " + Join(managed) + " заданы отдельные правила подключения к " +
					"интернету — они сильнее настроек Windows, и отменить их из Cydatra нельзя.";
			}
			// managed is non-empty exactly when report.Any is true, so exactly one of the two
			// sentences is produced and the result is never empty.
			if (report == null || !report.Any)
			{
				note = Append(note,
					"Что именно перебило настройки Windows, выяснить не вышло: так же ведут себя дополнения " +
					"браузера, управляющие подключением, свой способ подключения, выбранный в самом Firefox " +
					"(«Настройки» → «Основные» → «Параметры сети»), и ярлык, в котором дописан адрес " +
					"подключения, — их из Cydatra не видно.");
			}
			return note;
		}

		static string Append(string text, string sentence)
		{
			return text.Length == 0 ? sentence : text + " " + sentence;
		}

		/// <summary>
		/// Needs at least one part, because an empty list would index parts[-1]. FindingsText only
		/// calls it when there is one. ["Chrome","Edge","Firefox"] gives "Chrome, Edge и Firefox",
		/// and two parts give "Chrome и Edge".
		/// </summary>
		static string Join(System.Collections.Generic.IList<string> parts)
		{
			if (parts.Count == 1) return parts[0];
			var value = string.Empty;
			for (var index = 0; index < parts.Count - 1; index++)
			{
				value = value + (value.Length == 0 ? string.Empty : ", ") + parts[index];
			}
			return value + " и " + parts[parts.Count - 1];
		}

		static bool HasProxyRule(string path)
		{
			return HasProxyRule(RegistryHive.LocalMachine, path) ||
				HasProxyRule(RegistryHive.CurrentUser, path);
		}

		static bool HasProxyRule(RegistryHive hive, string path)
		{
			var mode = ReadString(hive, path, "ProxyMode");
			// The mode is trimmed and compared case-insensitively, so " System " counts as
			// following the system. A mode of "system" still falls through to the server and PAC
			// checks below.
			if (mode != null && !string.Equals(mode.Trim(), FollowsSystem, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			// WPAD and an explicit manual proxy carry no ProxyMode at all,
			// but both still take the browser off the system setting.
			return !string.IsNullOrEmpty(ReadString(hive, path, "ProxyServer")) ||
				!string.IsNullOrEmpty(ReadString(hive, path, "ProxyPacUrl"));
		}

		static bool HasFirefoxRule()
		{
			return HasFirefoxRule(RegistryHive.LocalMachine) ||
				HasFirefoxRule(RegistryHive.CurrentUser);
		}

		/// <summary>
		/// Firefox's proxy policy is read from <c>Proxy\Mode</c> only.
		/// </summary>
		static bool HasFirefoxRule(RegistryHive hive)
		{
			// Only Mode is read, so a Firefox policy that sets a server without a Mode is not
			// reported.
			var mode = ReadString(hive, FirefoxPolicyPath, "Mode");
			return mode != null && !string.Equals(mode.Trim(), FollowsSystem, StringComparison.OrdinalIgnoreCase);
		}

		static string ReadString(RegistryHive hive, string path, string name)
		{
			try
			{
				// The view follows the OS rather than the process, so a 32-bit process on 64-bit
				// Windows still reads the 64-bit policy keys.
				var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
				using (var root = RegistryKey.OpenBaseKey(hive, view))
				using (var key = root.OpenSubKey(path))
				{
					// A missing policy key is normal and means no rule.
					if (key == null) return null;
					var value = key.GetValue(name);
					// The invariant culture keeps DWORD values as plain digits, which never equal
					// "system" and so count as a rule.
					return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			catch (Exception)
			{
				// One unreadable hive must not blank the whole report.
				return null;
			}
		}

		/// <summary>
		/// The status-tip text shown for the bypass notice.
		/// </summary>
		public static readonly string NoticeTip =
			"Соединение работает, но страницы в браузере, похоже, открываются" + "\r\n" +
			"без VPN: он не пользуется настройками, которые включила Cydatra." + "\r\n" +
			"Нажмите на эту строку — расскажем подробнее и покажем выход.";
	}
}
