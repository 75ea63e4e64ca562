/*
 * Turns raw audience events into game events for one live session and publishes statistics and
 * status rows through the supplied callback. Every public entry point takes the same lock, so the
 * dedupe sets, counters and connection state change together. Apply checks the heartbeat first and
 * then handles control messages (configure, status, stats, catalog, batches). Only then does it
 * filter audience events: they must arrive while connected, be recent, carry an id and not repeat
 * one. Each game then shapes its own event row: four games pass events straight through, while the
 * others map gifts to effects or cut counts using the current slot rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BelviLio.App;

public sealed class LocalLiveSession
{
    private readonly object gate = new object();
    /// <summary>
    /// Effect names that a gift rule may resolve to on the default path; a rule naming anything
    /// else makes the gift be ignored with reason no-rule.
    /// </summary>
    private static readonly string[] Effects = new[] { "rotation", "detergent", "coffee", "dance", "boss", "greet", "hype", "sixSeven" };
    /// <summary>
    /// Event ids already seen; receiptOrder keeps their arrival order so the oldest id can be
    /// evicted once more than 4000 are held.
    /// </summary>
    private readonly HashSet<string> receipts = new HashSet<string>();
    private readonly Queue<string> receiptOrder = new Queue<string>();
    private readonly HashSet<string> visitors = new HashSet<string>();
    private readonly HashSet<string> gifters = new HashSet<string>();
    private readonly HashSet<string> followers = new HashSet<string>();
    /// <summary>
    /// Viewer keys holding a pending priority question, granted by a boss gift and used up by that
    /// viewer's next comment.
    /// </summary>
    private readonly HashSet<string> questionTickets = new HashSet<string>();
    private string state = "waiting";
    public readonly string Id, Token, Game;
    private string handle;
    public string Handle { get { return handle; } private set { handle = value; } }
    public string ApiPath { get { return Game == "melancia-asmr" ? "/api/asmr-live/" : (Game == "eleicao-rush" ? "/api/race-live/" : "/api/benson-live/"); } }
    private readonly Action<Dictionary<string, object>> publish;
    private readonly Func<long> clock;
    /// <summary>
    /// Gift rules as loose objects; only an IEnumerable of string-keyed dictionaries is read, and
    /// anything else means no gift matches a rule.
    /// </summary>
    private object slots;
    private long gifts, comments, connectedAt, heartbeat, coins;
    private long? viewers, likes, views;
    private bool connected;
    private int rotation;

    public LocalLiveSession(string id, string token, string handle, object rules, Action<Dictionary<string, object>> output, Func<long> now = null, string game = "benson-live")
    {
        // Only these seven game ids are accepted, and each later branch of Apply is chosen by this
        // value.
        if (game != "city-duel" && game != "natal-nas-alturas" && game != "sala-simpsons" && game != "simpsons-family-live-en" && game != "benson-live" && game != "melancia-asmr" && game != "eleicao-rush") throw new ArgumentException("Jogo local invalido");
        Game = game;
        Id = id;
        Token = token;
        Handle = handle.TrimStart('@');
        slots = rules;
        publish = output;
        // Defaults to Unix milliseconds; all timestamps, windows and the elapsed statistic use
        // this unit.
        clock = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// A missing key or null value gives an empty string, and longer text is cut to max characters
    /// rather than rejected.
    /// </summary>
    private static string Text(Dictionary<string, object> value, string key, int max = 180)
    {
        object data;
        var text = value.TryGetValue(key, out data) ? (Convert.ToString(data) ?? "") : "";
        return text.Length > max ? text.Substring(0, max) : text;
    }

    /// <summary>
    /// A missing or unparsable value gives the fallback, but a parsed negative gives 0, not the
    /// fallback.
    /// </summary>
    private static long Number(Dictionary<string, object> value, string key, long fallback = 0)
    {
        object data;
        long parsed;
        return value.TryGetValue(key, out data) && long.TryParse(Convert.ToString(data), out parsed) ? Math.Max(0, parsed) : fallback;
    }

    /// <summary>
    /// Arguments alternate key, value; an odd count throws on the final missing value.
    /// </summary>
    private static Dictionary<string, object> Row(params object[] pairs)
    {
        var result = new Dictionary<string, object>();
        for (var index = 0; index < pairs.Length; index += 2) result[(string)pairs[index]] = pairs[index + 1];
        return result;
    }

    public void UpdateSlots(object rules)
    {
        lock (gate) slots = rules;
    }

    /// <summary>
    /// Runs the heartbeat check first so the reported status already reflects a timed-out
    /// connection; events is always empty here.
    /// </summary>
    public Dictionary<string, object> Snapshot()
    {
        lock (gate)
        {
            CheckHeartbeat();
            return Row("game", Game, "handle", Handle, "slots", slots, "status", state, "events", new object[0]);
        }
    }

    /// <summary>
    /// Entering connected starts a fresh session with all counters and sets reset. Any other status
    /// clears only the dedupe ids, so the last statistics stay as they were until the next connect.
    /// </summary>
    private void Status(string status, string message = "")
    {
        state = status;
        // Status("connected") is only reached when not yet connected, so pending question tickets
        // are dropped on every status change.
        if (status != "connected" || !connected) questionTickets.Clear();
        connected = status == "connected";
        heartbeat = clock();
        if (connected)
        {
            connectedAt = heartbeat;
            receipts.Clear(); receiptOrder.Clear(); rotation = 0; coins = 0; gifts = 0; comments = 0;
            viewers = null; likes = null; views = null;
            visitors.Clear(); gifters.Clear(); followers.Clear();
        }
        else
        {
            receipts.Clear();
            receiptOrder.Clear();
        }
        publish(Row("action", "local-live-status", "status", status, "handle", Handle, "message", message));
    }

    private void Stats()
    {
        // Elapsed is whole seconds since connecting, never negative, for example 12,500 ms gives
        // 12.
        publish(Row("action", "local-live-stats", "viewers", viewers, "likes", likes, "views", views, "coins", coins, "gifts", gifts, "comments", comments, "gifters", gifters.Count, "follows", followers.Count, "visitors", visitors.Count, "elapsed", Math.Max(0, clock() - connectedAt) / 1000));
    }

    /// <summary>
    /// Prefers the viewer id, then the lowercased handle, so "Ana" and "ana" count as one visitor;
    /// returns empty when neither is present.
    /// </summary>
    private string ViewerKey(Dictionary<string, object> data)
    {
        var id = Text(data, "viewerId", 100);
        return id.Length > 0 ? "id:" + id : (Text(data, "viewerHandle", 100).Length > 0 ? "handle:" + Text(data, "viewerHandle", 100).ToLowerInvariant() : "");
    }
    public void CheckHeartbeat()
    {
        // A connected session with no heartbeat for more than 18 seconds is switched offline.
        lock (gate) if (connected && clock() - heartbeat > 18000) Status("offline", "");
    }

    public Dictionary<string, object> Apply(Dictionary<string, object> data)
    {
        lock (gate)
        {
            // Checking the heartbeat before anything else means an event arriving after a timeout
            // is answered not-live instead of being counted.
            var type = Text(data, "type", 40); var now = clock(); CheckHeartbeat();
            if (type == "configure")
            {
                var next = Text(data, "handle", 40).TrimStart('@');
                // The handle is truncated to 40 characters first, then must be 2 to 32 letters,
                // digits, dots or underscores.
                if (!Regex.IsMatch(next, @"^[A-Za-z0-9._]{2,32}$")) return Row("ok", false, "error", "Arroba invalido");
                Handle = next; Status("waiting", "Aguardando a live de @" + Handle);
                publish(Row("action", "local-live-handle", "handle", Handle)); return Row("ok", true);
            }
            // A repeated connected report only refreshes the heartbeat, keeping the counters.
            // Unknown status values fall back to waiting.
            if (type == "status") { var status = Text(data, "status", 20); if (status == "connected") { if (!connected) Status(status); else heartbeat = now; } else Status(status == "paused" ? "paused" : status == "offline" ? "offline" : status == "error" ? "error" : status == "stopped" ? "stopped" : "waiting", Text(data, "message", 300)); return Row("ok", true); }
            // Only keys that are present overwrite the audience figures, so a partial update keeps
            // earlier values; nothing changes while disconnected.
            if (type == "stats") { if (connected) { if (data.ContainsKey("viewers")) viewers = Number(data, "viewers"); if (data.ContainsKey("likes")) likes = Number(data, "likes"); if (data.ContainsKey("views")) views = Number(data, "views"); Stats(); } return Row("ok", true); }
            if (type == "catalog") { object gifts; if (data.TryGetValue("gifts", out gifts)) publish(Row("action", "local-live-catalog", "gifts", gifts)); return Row("ok", true); }
            if (type == "gifts_received" || type == "comments_received")
            {
                var results = new List<object>(); object events;
                // At most 100 items are processed per batch. Each dictionary item goes back
                // through Apply, which works under the already held lock because C# locks are
                // reentrant, and any other item is answered as ignored.
                if (data.TryGetValue("events", out events) && events is IEnumerable) foreach (var item in (IEnumerable)events) { if (results.Count >= 100) break; var value = item as Dictionary<string, object>; results.Add(value != null ? Apply(value) : Row("ignored", true)); }
                return Row("results", results);
            }
            // For this game a live_cut event is handled as the comment or follow named by its
            // source.
            if (Game == "melancia-asmr" && type == "live_cut") { var source = Text(data,"source",20); if(source!="comment"&&source!="follow") return Row("ignored",true,"reason","unsupported"); type = source; }
            if (type != "gift_received" && type != "comment" && type != "follow" && type != "join") return Row("ignored", true, "reason", "unsupported");
            if (!connected) return Row("ignored", true, "reason", "not-live");
            var ts = Number(data, "eventTime");
            // Values below 100,000,000,000 are taken as seconds and scaled to milliseconds, so
            // 1,000,000 becomes 1,000,000,000.
            if (ts > 0 && ts < 100000000000L) ts *= 1000;
            // A timestamped event is stale if it is earlier than the connection, more than 8 s old
            // or more than 15 s ahead. An event without a timestamp is dropped only in the first
            // 2.5 s after connecting.
            if (ts > 0 && (ts < connectedAt || ts < now - 8000 || ts > now + 15000) || ts == 0 && now - connectedAt < 2500) return Row("ignored", true, "reason", "stale");
            var id = Text(data, "id");
            if (id.Length == 0) return Row("ignored", true, "reason", "missing-id");
            // The id is recorded before the game-specific checks below, so a later rejection still
            // makes a retry with the same id count as a duplicate.
            if (!receipts.Add(id)) return Row("duplicate", true);
            receiptOrder.Enqueue(id);
            while (receiptOrder.Count > 4000) receipts.Remove(receiptOrder.Dequeue());
            var viewerKey = ViewerKey(data); if (viewerKey.Length > 0) visitors.Add(viewerKey);
            // Joins only add to the visitor count and are never forwarded as game events.
            if (type == "join") { Stats(); return Row("received", true); }
            if (type == "comment") comments++;
            // Follows count once per viewer, or once per event id when the viewer is unknown; a
            // repeat follow returns duplicate without publishing.
            if (type == "follow" && !followers.Add(viewerKey.Length > 0 ? viewerKey : "event:" + id)) return Row("duplicate", true);
            // These games get every accepted event unchanged apart from truncation, with no gift
            // rules applied.
            if (Game == "city-duel" || Game == "sala-simpsons" || Game == "simpsons-family-live-en" || Game == "natal-nas-alturas")
            {
                var eventRow = Row("id", id, "type", type, "viewer", Text(data, "viewer", 48), "viewerHandle", Text(data, "viewerHandle", 100), "viewerId", Text(data, "viewerId", 100), "viewerAvatar", Text(data, "viewerAvatar", 2048), "message", Text(data, "message"), "eventTime", ts > 0 ? ts : now, "real", true);
                if (type == "gift_received")
                {
                    // Gift count is clamped to 1..10000, so a missing or zero count counts as one
                    // gift.
                    var count = Math.Max(1, Math.Min(10000, Number(data, "count", 1)));
                    var unit = Number(data, "unitCoins");
                    eventRow["giftId"] = Number(data, "giftId"); eventRow["gift"] = Text(data, "gift", 100); eventRow["count"] = count;
                    eventRow["unitCoins"] = unit;
                    eventRow["coins"] = Number(data, "coins");
                    // coinsKnown stays true unless the input carries an actual boolean false.
                    eventRow["coinsKnown"] = !(data.TryGetValue("coinsKnown", out var known) && known is bool) || (bool)known;
                    // Coins are added from the raw coins field here, not from unitCoins times
                    // count as in the other branches.
                    gifts += count; coins += Number(data, "coins");
                    if (viewerKey.Length > 0) gifters.Add(viewerKey);
                }
                Stats(); publish(Row("action", "local-live-event", "data", eventRow)); return Row("received", true, "effect", type, "lastEvent", now);
            }
            if (Game == "eleicao-rush")
            {
                var listed = Row("id", id, "source", type == "gift_received" ? "gift" : type, "message", Text(data, "message"), "viewer", Text(data, "viewer", 48), "viewerHandle", Text(data, "viewerHandle", 100), "viewerId", Text(data, "viewerId", 100), "time", ts > 0 ? ts : now);
                if (type != "gift_received") { Stats(); publish(Row("action", "local-live-event", "data", listed)); return Row("received", true, "effect", type, "lastEvent", now); }
                // Unit price falls back to coins divided by count, at least 1: coins 30 and count
                // 3 give 10, and no coins gives 1.
                var count = Math.Max(1, Math.Min(10000, Number(data, "count", 1))); var unit = Math.Max(1, Number(data, "unitCoins", Number(data, "coins", 0) / count)); var giftId = Number(data, "giftId");
                gifts += count; coins += unit * count; if (viewerKey.Length > 0) gifters.Add(viewerKey); Stats();
                var effect = ""; var target = ""; var firedRules = 0;
                // Every enabled rule matching the gift id fires, each publishing its own event;
                // gift id 0 never matches.
                if (slots is IEnumerable) foreach (var item in (IEnumerable)slots)
                {
                    var row = item as Dictionary<string, object>; if (row == null) continue;
                    if (row.TryGetValue("enabled", out var enabled) && enabled is bool && !(bool)enabled) continue;
                    if (Number(row, "giftId") != giftId || giftId == 0) continue;
                    var rawEffect = Text(row, "effect", 20); var side = Text(row, "side", 20);
                    // Rules with an unknown effect or side are skipped, and banana targets the
                    // opposite side, so side lula aims at flavio.
                    if (Array.IndexOf(new[] { "banana", "boost", "final", "win" }, rawEffect) < 0 || (side != "lula" && side != "flavio")) continue;
                    effect = rawEffect; target = rawEffect == "banana" ? (side == "lula" ? "flavio" : "lula") : side;
                    var listedEvent = new Dictionary<string, object>(listed);
                    // The slot id suffix keeps the ids of events fired by one gift distinct, and
                    // amount is clamped to 1..20.
                    listedEvent["id"] = id + ":" + Text(row, "slotId", 40); listedEvent["giftId"] = giftId; listedEvent["gift"] = Text(data, "gift", 80); listedEvent["effect"] = effect; listedEvent["target"] = target; listedEvent["coins"] = unit * count; listedEvent["giftCount"] = count; listedEvent["amount"] = Math.Min(20, Math.Max(1, Number(row, "amount", 1)));
                    publish(Row("action", "local-live-event", "data", listedEvent)); firedRules++;
                }
                // The result reports the effect and target of the last rule that fired; the gift
                // is still counted in the stats even without a rule.
                return firedRules > 0 ? Row("received", true, "effect", effect, "target", target, "lastEvent", now) : Row("ignored", true, "reason", "no-rule");
            }
            if (Game == "melancia-asmr")
            {
                // Non-gift events count once; a follow is worth 5 cuts and a comment 1.
                var count = type == "gift_received" ? Math.Max(1, Math.Min(10000, Number(data, "count", 1))) : 1;
                var unit = Math.Max(1, Number(data, "unitCoins", Number(data, "coins", 0) / count));
                var value = type == "follow" ? 5L : 1L;
                var label = type == "follow" ? "Novo seguidor" : (type == "comment" ? "Comentário: corte" : Text(data, "gift", 80));
                var giftId = Number(data, "giftId");
                if (type == "gift_received")
                {
                    // Only these two gift ids default to 3 cuts per gift, and all others default
                    // to their unit price; a matching rule's cuts value overrides both.
                    var eventValue = giftId == 5655 || giftId == 8239 ? 3L : unit;
                    if (slots is IEnumerable) foreach (var item in (IEnumerable)slots)
                    {
                        var row = item as Dictionary<string, object>;
                        if (row != null && Number(row, "giftId") == giftId)
                        {
                            // The first rule with this gift id decides, and a disabled one returns
                            // before the gift is added to the statistics.
                            if (row.TryGetValue("enabled", out var enabled) && enabled is bool && !(bool)enabled) return Row("ignored", true, "reason", "disabled");
                            eventValue = Math.Max(1, Number(row, "cuts", eventValue));
                            break;
                        }
                    }
                    // Total cuts are capped at one billion: unit 5 and count 4 give 20 cuts, with
                    // unitCuts 5.
                    value = Math.Min(1000000000L, eventValue * count);
                    gifts += count; coins += unit * count; if (viewerKey.Length > 0) gifters.Add(viewerKey);
                }
                var eventData = Row("id", id, "source", type == "gift_received" ? "gift" : type, "gift", label, "giftId", giftId, "cuts", value, "coins", type == "gift_received" ? unit * count : 0L, "giftCount", count, "unitCuts", value / count, "viewer", Text(data, "viewer", 48), "viewerHandle", Text(data, "viewerHandle", 100), "viewerId", Text(data, "viewerId", 100), "time", ts > 0 ? ts : now);
                Stats(); publish(Row("action", "local-live-event", "data", eventData)); return Row("received", true, "effect", "cut", "cuts", value, "lastEvent", now);
            }
            // The remaining path, for benson-live, sends comments as messages and carries the
            // viewer key so the host can link questions to viewers.
            var bensonEvent = Row("id", id, "type", type == "gift_received" ? "gift" : (type == "comment" ? "message" : "follow"), "user", Text(data, "viewer", 48), "avatar", Text(data, "viewerAvatar", 2048), "message", Text(data, "message"), "real", true, "viewerKey", viewerKey, "eventTime", ts > 0 ? ts : now);
            // Removing the ticket means each boss gift grants a single priority comment.
            if (type == "comment" && viewerKey.Length > 0 && questionTickets.Remove(viewerKey)) bensonEvent["priorityQuestion"] = true;
            if (type == "gift_received") {
                var effect = ""; var giftId = Number(data, "giftId"); var count = Math.Max(1, Math.Min(10000, Number(data, "count", 1))); var unit = Math.Max(1, Number(data, "unitCoins", Number(data, "coins", 0) / count));
                gifts += count; coins += unit * count;
                if (viewerKey.Length > 0) gifters.Add(viewerKey);
                if (slots is IEnumerable) foreach (var item in (IEnumerable)slots)
                    {
                        var row = item as Dictionary<string, object>; if (row == null) continue;
                        if (row.TryGetValue("enabled", out var enabled) && enabled is bool && !(bool)enabled) continue;
                        var ruleGiftId = Number(row, "giftId");
                        // A rule with a positive gift id matches on the id; a rule with id 0
                        // matches on the gift name, ignoring case.
                        if ((ruleGiftId > 0 && ruleGiftId == giftId) || (ruleGiftId == 0 && Text(row, "gift", 60).Length > 0 && string.Equals(Text(row, "gift", 60), Text(data, "gift", 60), StringComparison.OrdinalIgnoreCase))) { effect = Text(row, "effect", 30); break; }
                    }
                // Stats are published even for an unmapped gift because the counters above were
                // already increased.
                if (Array.IndexOf(Effects, effect) < 0) { Stats(); return Row("ignored", true, "reason", "no-rule"); }
                // When ten tickets are pending, all are dropped except this viewer's and the event
                // is flagged priorityReset.
                if (effect == "boss" && viewerKey.Length > 0) { questionTickets.Add(viewerKey); if (questionTickets.Count >= 10) { questionTickets.Clear(); questionTickets.Add(viewerKey); bensonEvent["priorityReset"] = true; } }
                // reaction takes the next value of a counter that restarts at 0 on each connect.
                bensonEvent["gift"] = effect; bensonEvent["giftId"] = giftId; bensonEvent["giftName"] = Text(data, "gift", 80); bensonEvent["unitCoins"] = unit; bensonEvent["coins"] = unit * count; bensonEvent["count"] = count; bensonEvent["reaction"] = rotation++;
            }
            // Events without a viewer name are shown as visitante.
            if (Convert.ToString(bensonEvent["user"]).Length == 0) bensonEvent["user"] = "visitante";
            Stats(); publish(Row("action", "local-live-event", "data", bensonEvent)); return Row("received", true, "effect", type == "gift_received" ? bensonEvent["gift"] : type, "lastEvent", now);
        }
    }
    /// <summary>
    /// Stopping reports offline, which clears the dedupe ids but keeps the last statistics.
    /// </summary>
    public void Stop() { lock (gate) Status("offline"); }
}
