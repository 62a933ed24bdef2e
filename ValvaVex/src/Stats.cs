/*
 * Keeps search and mod-action counters in memory under one lock, mirrors them to stats.json after
 * every change and ships them to the server from Send. Act and CommitTyped add to the counters.
 * Typed holds keystrokes back on a two-second dispatcher timer so that CommitTyped records a
 * phrase only once the typing stops. Send copies the counters under Gate and posts the copy
 * without holding the lock; on success it subtracts exactly the amounts sent, so counts added
 * during the request stay queued. Off wipes everything, and PendingBody builds the same JSON
 * without sending it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ValvaVex;

// Счётчик использования программы. Уходит на сервер, только если человек это разрешил:
// список игр — не чаще раза в неделю, счётчики — не чаще раза в час.
public static class Stats
{
    static readonly string FilePath = Path.Combine(Paths.Root, "stats.json");
    static readonly object Gate = new();

    /// <summary>
    /// Each key joins two parts with a newline, which Body later splits apart again; for example
    /// "skyrim\n1" means the phrase was searched and had results.
    /// </summary>
    sealed class Pending
    {
        public Dictionary<string, int> Searches { get; set; } = new(); // "запрос\n1 или 0" (нашлось или нет) -> сколько раз
        public Dictionary<string, int> Actions { get; set; } = new();  // "действие\nслаг" -> сколько раз
    }

    /// <summary>
    /// Loaded once, when the type is first used, and replaced only by Off; every other read or
    /// write goes through Gate.
    /// </summary>
    static Pending pending = Load();

    static Pending Load()
    {
        // Any read or parse error gives empty counters instead of failing the static initializer.
        // Nothing is read unless Site.Installed is set.
        try { if (Site.Installed && File.Exists(FilePath)) return JsonSerializer.Deserialize<Pending>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new(); }
        catch { }
        return new();
    }

    static void Save()
    {
        if (!Site.Installed) return;
        try
        {
            // With both dictionaries empty, after Off or a fully sent batch, the file is removed
            // rather than kept as an empty JSON object.
            if (pending.Searches.Count == 0 && pending.Actions.Count == 0) { File.Delete(FilePath); return; }
            Directory.CreateDirectory(Paths.Root);
            // The data goes to a side file first and then replaces stats.json with overwrite, so a
            // failed write leaves the previous stats.json whole.
            File.WriteAllText(FilePath + ".new", JsonSerializer.Serialize(pending), Encoding.UTF8);
            File.Move(FilePath + ".new", FilePath, true);
        }
        catch { } // запись не удалась, просто будет повторена при следующем действии
    }

    /// <summary>
    /// Existing keys always grow, but a new key is added only while fewer than max keys exist. The
    /// cap limits distinct keys, not totals: with 200 phrases stored, a 201st new phrase is
    /// dropped, while a repeat of a stored one still counts.
    /// </summary>
    static void Add(Dictionary<string, int> d, string key, int n, int max)
    {
        if (d.TryGetValue(key, out var v)) d[key] = v + n;
        else if (d.Count < max) d[key] = n;
    }

    /// <summary>
    /// Act counts only these action names and ignores any other.
    /// </summary>
    static readonly HashSet<string> Kinds = new() { "open", "article", "install", "update", "uninstall", "fail_net", "fail_sum", "fail_setup" };

    public static void Act(string action, string slug)
    {
        if (!Settings.Current.SendStats || !Kinds.Contains(action) || string.IsNullOrEmpty(slug)) return;
        // At most 500 distinct action and slug pairs are kept.
        lock (Gate) { Add(pending.Actions, action + "\n" + slug, 1, 500); Save(); }
    }

    /// <summary>
    /// Latest cleaned text waiting for the pause; lastQ, lastFound and lastAt describe the phrase
    /// committed last, which the next commit may replace.
    /// </summary>
    static string typed = "";
    static string lastQ = "";
    static bool typedFound;   // был ли по набранному запросу хоть один результат
    static bool lastFound;
    static DateTime lastAt;

    static DispatcherTimer? pause;

    // Буквы дробят запрос. Записываем, когда человек замер, и вычищаем запись,
    // чьё продолжение запомнилось следом, так что каждый запрос остаётся один раз.
    public static void Typed(string q, bool found)
    {
        typed = Clean(q); typedFound = found;
        // The timer is created on the first call, so its ticks run on the dispatcher of the thread
        // that made that call.
        if (pause == null) { pause = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) }; pause.Tick += (_, _) => CommitTyped(); }
        // Every keystroke restarts the two-second countdown, and text shorter than two characters
        // stops it, so clearing the box cancels the pending commit.
        pause.Stop();
        if (typed.Length >= 2) pause.Start();
    }

    static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

    /// <summary>
    /// Callable directly to flush the current text; it takes typed and empties it, so a second call
    /// with nothing new typed records nothing.
    /// </summary>
    public static void CommitTyped()
    {
        pause?.Stop();
        var q = typed; var wasFound = typedFound; typed = "";
        if (q.Length < 2 || !Settings.Current.SendStats) return;
        var now = DateTime.Now;
        // Commits less than 20 seconds apart count as one burst of typing.
        bool sameBurst = now - lastAt < TimeSpan.FromSeconds(20);
        // The same phrase with the same result flag inside a burst is not counted again; it only
        // moves lastAt forward, which stretches the burst.
        if (sameBurst && q == lastQ && wasFound == lastFound) { lastAt = now; return; }
        lock (Gate)
        {
            // новый запрос продолжает прежний или прежний продолжает новый — прежний убираем
            if (sameBurst && lastQ.Length > 0 &&
                (q.StartsWith(lastQ, StringComparison.Ordinal) || lastQ.StartsWith(q, StringComparison.Ordinal)))
            {
                var old = Key(lastQ, lastFound);
                if (pending.Searches.TryGetValue(old, out var c))
                { if (c <= 1) pending.Searches.Remove(old); else pending.Searches[old] = c - 1; }
            }
            // At most 200 distinct phrase and flag pairs are kept.
            Add(pending.Searches, Key(q, wasFound), 1, 200);
            Save();
        }
        lastQ = q; lastFound = wasFound; lastAt = now;
    }

    // Без управляющих знаков: они не показываются и только путают сводку; пробелы схлопываются в один.
    static string Clean(string q)
    {
        // Whitespace is tested first, so a tab or newline becomes a space instead of being dropped
        // as a control character.
        var sb = new StringBuilder();
        foreach (var ch in q ?? "")
        {
            var cat = char.GetUnicodeCategory(ch);
            if (char.IsWhiteSpace(ch)) sb.Append(' ');
            else if (!char.IsControl(ch) && cat != System.Globalization.UnicodeCategory.Format) sb.Append(ch);
        }
        // Example: "  Sky\tRim  " becomes "sky rim". The lowercasing uses the Russian culture, and
        // the text is cut at 60 characters, with any space the cut leaves at the end trimmed.
        var t = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @" {2,}", " ").Trim().ToLower(Ru);
        return t.Length <= 60 ? t : t[..60].TrimEnd();
    }

    static string Key(string q, bool found) => q + "\n" + (found ? "1" : "0");

    public static void Off()
    {
        // человек выключил разрешение: набираемое сейчас тоже не считаем
        pause?.Stop(); typed = ""; lastQ = "";
        // The empty Pending makes Save delete stats.json. lastQ is cleared so the next phrase is
        // not merged with one from before.
        lock (Gate) { pending = new Pending(); Save(); }
    }

    // Сколько ещё не отправленных нажатий по этой позиции и поисков по этой фразе.
    public static int Count(string action, string slug)
    {
        // Builds the key exactly as Act does, with no cleaning of slug.
        lock (Gate) return pending.Actions.TryGetValue(action + "\n" + slug, out var n) ? n : 0;
    }

    public static int Searched(string q, bool found)
    {
        // Cleans the phrase as CommitTyped does, so raw box text matches the stored key.
        lock (Gate) return pending.Searches.TryGetValue(Key(Clean(q), found), out var n) ? n : 0;
    }

    static volatile bool sending;                                   // чтобы два опроса не стали слать одно и то же дважды
    static DateTime lastSent = DateTime.MinValue;

    public static async Task Send()
    {
        var st = Settings.Current;
        // Nothing is sent unless the user allowed it and Site.Installed is set.
        if (sending || !st.SendStats || !Site.Installed) return;
        // раз в неделю конверт несёт список установленного, в остальные разы — только счётчики
        bool games = !DateTime.TryParseExact(st.LastGames, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                             System.Globalization.DateTimeStyles.None, out var d) ||
                     (DateTime.Now.Date - d).TotalDays >= 7;
        Pending snap;
        // The copy lets the request run without holding Gate, and changes made meanwhile by Act or
        // CommitTyped do not touch what is being sent.
        lock (Gate) snap = new Pending
        { Searches = new(pending.Searches), Actions = new(pending.Actions) };
        // Returns when there are no counters and no games list is due.
        if (!games && snap.Searches.Count == 0 && snap.Actions.Count == 0) return;
        // без списка игр — не чаще раза в час
        if (!games && DateTime.Now - lastSent < TimeSpan.FromHours(1)) return;
        sending = true;
        try
        {
            // The games list is gathered on a thread-pool thread.
            var who = games ? await Task.Run(Steam.All) : null;
            string body = Body(who, snap);

            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var r = await Site.Http.PostAsync(st.Site.TrimEnd('/') + "/api/app/report", content);
            // The counters stay in pending, and the copy is dropped.
            if (!r.IsSuccessStatusCode) return;   // не ушло — попробует в другой раз, отправленное не теряем
            lock (Gate)
            {
                Take(pending.Searches, snap.Searches);
                Take(pending.Actions, snap.Actions);
                Save();
            }
            lastSent = DateTime.Now;
            // LastGames moves forward only after the server accepted the list.
            if (games) { st.LastGames = DateTime.Now.ToString("yyyy-MM-dd"); st.Save(); }
        }
        catch (Exception ex) { Log.Write("статистика", ex); }   // сеть или сервер: попробует при следующем случае
        finally { sending = false; }
    }

    /// <summary>
    /// A null games list is left out of the JSON entirely.
    /// </summary>
    static readonly JsonSerializerOptions Out = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Each search becomes [phrase, 1 or 0, count] and each action [action, slug, count]. Counts
    /// are capped at 20 per entry, while Take removes the full snapshot value: 35 sends 20 and
    /// removes 35.
    /// </summary>
    static string Body(List<(long, string)>? games, Pending snap) =>
        JsonSerializer.Serialize(new
        {
            v = App.Version,
            games = games?.Select(g => new object[] { g.Item1, g.Item2 }).ToList(),
            searches = snap.Searches.Select(kv => { var a = kv.Key.Split('\n'); return new object[] { a[0], a[1] == "1" ? 1 : 0, Math.Min(20, kv.Value) }; }).ToList(),
            actions = snap.Actions.Select(kv => { var a = kv.Key.Split('\n'); return new object[] { a[0], a[1], Math.Min(20, kv.Value) }; }).ToList()
        }, Out);

    /// <summary>
    /// Gives the JSON that Send would post, without sending it or using up any counters.
    /// </summary>
    public static string PendingBody(List<(long, string)>? games)
    {
        Pending snap;
        lock (Gate) snap = new Pending { Searches = new(pending.Searches), Actions = new(pending.Actions) };
        return Body(games, snap);
    }

    /// <summary>
    /// Example: 5 now and 3 sent leaves 2. A sent key that is no longer present, for instance after
    /// Off, is skipped.
    /// </summary>
    static void Take(Dictionary<string, int> d, Dictionary<string, int> sent)
    {
        foreach (var kv in sent)
            if (d.TryGetValue(kv.Key, out var now))
            {
                if (now <= kv.Value) d.Remove(kv.Key);   // ничего нового не набежало
                else d[kv.Key] = now - kv.Value;         // остаётся то, что набежало после снимка
            }
    }
}
