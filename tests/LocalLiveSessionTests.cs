// LocalLiveSession with a clock of the test's, reading what it publishes.
using System;
using System.Collections.Generic;
using System.Linq;
using BelviLio.App;
using Xunit;

/// <summary>
/// The clock is read through a delegate, so tests move time by changing now, in milliseconds. Every
/// row the session publishes lands in rows in order.
/// </summary>
public class LocalLiveSessionTests {
  long now = 1800000000000;
  readonly List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

  /// <summary>
  /// Keys and values alternate, so the arguments must come in an even count; a later pair with the
  /// same key replaces an earlier one.
  /// </summary>
  static Dictionary<string, object> Row(params object[] pairs) {
    var row = new Dictionary<string, object>();
    for (int i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
    return row;
  }

  static Dictionary<string, object> Rule(params object[] pairs) { return Row(pairs); }

  /// <summary>
  /// After "connected" the clock moves 3 s ahead, because StaleEvents shows that an event with no
  /// time is refused 2 s after connecting and accepted at 3 s.
  /// </summary>
  LocalLiveSession Connected(string game, params object[] rules) {
    var session = new LocalLiveSession("s1", "t1", "@canal", rules, rows.Add, () => now, game);
    session.Apply(Row("type", "status", "status", "connected"));
    now += 3000;
    return session;
  }

  /// <summary>
  /// Each event comes from viewer Ana with id 7 and the current time; extra pairs override these
  /// fields.
  /// </summary>
  Dictionary<string, object> Event(string type, string id, params object[] more) {
    var row = Row("type", type, "id", id, "viewer", "Ana", "viewerId", "7", "eventTime", now);
    for (int i = 0; i < more.Length; i += 2) row[(string)more[i]] = more[i + 1];
    return row;
  }

  Dictionary<string, object> Last(string action) {
    var row = rows.Last(r => (string)r["action"] == action);
    // For "local-live-event" rows the event itself sits under "data", so that is what is returned.
    return action == "local-live-event" ? (Dictionary<string, object>)row["data"] : row;
  }

  int Published(string action) { return rows.Count(r => (string)r["action"] == action); }

  [Fact]
  public void SessionIsConfiguredAndReportsStatusStatsCatalogAndSnapshot() {
    // With no game argument the snapshot names benson-live. The configured handle is kept without
    // its leading @.
    var session = new LocalLiveSession("s1", "t1", "@canal", null, rows.Add, () => now);
    Assert.Equal(true, session.Apply(Row("type", "configure", "handle", "@novo.canal"))["ok"]);
    Assert.Equal("Aguardando a live de @novo.canal", Last("local-live-status")["message"]);
    Assert.Equal("novo.canal", Last("local-live-handle")["handle"]);
    session.Apply(Row("type", "status", "status", "connected"));
    // Viewers given as an int come back as a long; likes given as the string "-3" are published as
    // 0.
    session.Apply(Row("type", "stats", "viewers", 12, "likes", "-3"));
    Assert.Equal(12L, Last("local-live-stats")["viewers"]);
    Assert.Equal(0L, Last("local-live-stats")["likes"]);
    session.Apply(Row("type", "catalog", "gifts", "lista"));
    Assert.Equal("lista", Last("local-live-catalog")["gifts"]);
    session.UpdateSlots("regras");
    var snapshot = session.Snapshot();
    Assert.Equal(new object[] { "benson-live", "novo.canal", "regras", "connected" }, new[] { snapshot["game"], snapshot["handle"], snapshot["slots"], snapshot["status"] });
    session.Stop();
    Assert.Equal("offline", Last("local-live-status")["status"]);
  }

  [Fact]
  public void UnknownGameAndInvalidHandleAreRefused() {
    // An unknown game makes the constructor throw. Each handle that is too short, contains a space
    // or has 33 characters is refused, and the handle stays as it was.
    Assert.Throws<ArgumentException>(() => new LocalLiveSession("s1", "t1", "canal", null, rows.Add, () => now, "xadrez"));
    var session = new LocalLiveSession("s1", "t1", "canal", null, rows.Add, () => now);
    foreach (var handle in new[] { "a", "com espaço", new string('a', 33) })
      Assert.Equal("Arroba invalido", session.Apply(Row("type", "configure", "handle", handle))["error"]);
    Assert.Equal("canal", session.Handle);
  }

  [Fact]
  public void ConnectedStartsAfreshOtherStatusesKeepTheStats() {
    var session = Connected("city-duel");
    session.Apply(Event("comment", "c1"));
    // A second "connected" while already connected publishes no new status row.
    session.Apply(Row("type", "status", "status", "connected"));
    Assert.Single(rows, r => (string)r["action"] == "local-live-status");
    session.Apply(Row("type", "status", "status", "paused", "message", "pausa"));
    Assert.Equal("pausa", Last("local-live-status")["message"]);
    // An unrecognised status is published as "waiting", and events are then refused as not-live.
    session.Apply(Row("type", "status", "status", "estranho"));
    Assert.Equal("waiting", Last("local-live-status")["status"]);
    Assert.Equal("not-live", session.Apply(Event("comment", "c2"))["reason"]);
    // Reconnecting starts afresh: the earlier id c1 is accepted again and the comment count
    // restarts at 1.
    session.Apply(Row("type", "status", "status", "connected"));
    now += 3000;
    Assert.Equal(true, session.Apply(Event("comment", "c1"))["received"]);
    Assert.Equal(1L, Last("local-live-stats")["comments"]);
  }

  [Fact]
  public void HeartbeatTimesOutAfter18Seconds() {
    var session = Connected("city-duel");
    now += 15000;
    session.Apply(Row("type", "status", "status", "connected"));
    now += 18000;
    Assert.Equal("connected", session.Snapshot()["status"]);
    now += 1;
    Assert.Equal("not-live", session.Apply(Event("comment", "c1"))["reason"]);
    Assert.Equal("offline", Last("local-live-status")["status"]);
  }

  [Fact]
  public void AudienceEventsAreFiltered() {
    var session = Connected("sala-simpsons");
    // Likes are unsupported for this game, and an empty id is refused before anything else.
    Assert.Equal("unsupported", session.Apply(Event("like", "x"))["reason"]);
    Assert.Equal("missing-id", session.Apply(Event("comment", ""))["reason"]);
    Assert.Equal(true, session.Apply(Event("comment", "c1"))["received"]);
    // A repeated id is reported as a duplicate and is not published again, so only one event row
    // exists.
    Assert.Equal(true, session.Apply(Event("comment", "c1"))["duplicate"]);
    Assert.Equal(true, session.Apply(Event("join", "j1", "viewerId", "8"))["received"]);
    // Viewers 7 and 8 make two visitors; the count comes back as an int, not a long.
    Assert.Equal(2, Last("local-live-stats")["visitors"]);
    Assert.Equal(1, Published("local-live-event"));
    session.Apply(Event("follow", "f1"));
    // A second follow from viewer 7 is a duplicate even with a new id. Follows with no viewer id
    // and no handle are all counted, so f1, f3 and f4 make 3.
    Assert.Equal(true, session.Apply(Event("follow", "f2"))["duplicate"]);
    session.Apply(Event("follow", "f3", "viewerId", "", "viewerHandle", ""));
    session.Apply(Event("follow", "f4", "viewerId", "", "viewerHandle", ""));
    Assert.Equal(3, Last("local-live-stats")["follows"]);
  }

  [Fact]
  public void StaleEventsAreDropped() {
    var session = Connected("city-duel");
    long connectedAt = now - 3000;
    // A time given in seconds (now / 1000) is accepted as the current time.
    Assert.Equal(true, session.Apply(Event("comment", "seconds", "eventTime", now / 1000))["received"]);
    // Events from before the connection, or more than 15000 ms ahead of the clock, are stale.
    Assert.Equal("stale", session.Apply(Event("comment", "early", "eventTime", connectedAt - 1))["reason"]);
    Assert.Equal("stale", session.Apply(Event("comment", "ahead", "eventTime", now + 15001))["reason"]);
    now += 6000;
    // After 6 s more, an event older than 8000 ms is stale.
    Assert.Equal("stale", session.Apply(Event("comment", "old", "eventTime", now - 8001))["reason"]);
    var fresh = Connected("city-duel");
    // An event with no time is stale 2 s after connecting and accepted at 3 s.
    now -= 1000;
    Assert.Equal("stale", fresh.Apply(Event("comment", "grace", "eventTime", null))["reason"]);
    now += 1000;
    Assert.Equal(true, fresh.Apply(Event("comment", "grace", "eventTime", null))["received"]);
  }

  [Fact]
  public void RepeatedIdsAreRememberedForTheLast4000() {
    var session = Connected("natal-nas-alturas");
    // Ids c0 to c4000 make 4001 in all. The newest is still remembered, but c0 has been forgotten
    // and is accepted again.
    for (int i = 0; i <= 4000; i++) session.Apply(Event("comment", "c" + i));
    Assert.Equal(true, session.Apply(Event("comment", "c4000"))["duplicate"]);
    Assert.Equal(true, session.Apply(Event("comment", "c0"))["received"]);
  }

  [Fact]
  public void BatchesStopAt100() {
    var session = Connected("city-duel");
    var events = new List<object> { "lixo" };
    // The batch holds 151 entries: a plain string first, then 150 comments.
    for (int i = 0; i < 150; i++) events.Add(Event("comment", "c" + i));
    var results = (List<object>)session.Apply(Row("type", "comments_received", "events", events))["results"];
    // Only the first 100 entries get results; the string is reported as ignored, leaving 99
    // comments counted.
    Assert.Equal(100, results.Count);
    Assert.Equal(true, ((Dictionary<string, object>)results[0])["ignored"]);
    Assert.Equal(99L, Last("local-live-stats")["comments"]);
  }

  [Theory]
  [InlineData("city-duel")]
  [InlineData("natal-nas-alturas")]
  [InlineData("sala-simpsons")]
  [InlineData("simpsons-family-live-en")]
  public void PassThroughGamesForwardEventsUnchanged(string game) {
    var session = Connected(game, Rule("giftId", 5, "effect", "boss"));
    var result = session.Apply(Event("gift_received", "g1", "giftId", 5, "gift", "Rosa", "count", 0, "unitCoins", 3, "coins", 7, "coinsKnown", false));
    Assert.Equal("gift_received", result["effect"]);
    var data = Last("local-live-event");
    Assert.Equal(new object[] { "gift_received", 1L, 7L, false, "Ana" }, new[] { data["type"], data["count"], data["coins"], data["coinsKnown"], data["viewer"] });
    Assert.Equal(7L, Last("local-live-stats")["coins"]);
  }

  [Fact]
  public void EleicaoRushFiresEveryEnabledRuleOfTheGift() {
    var session = Connected("eleicao-rush",
      Rule("slotId", "a", "giftId", 5, "effect", "banana", "side", "lula", "amount", 50),
      Rule("slotId", "b", "giftId", 5, "effect", "boost", "side", "flavio"),
      Rule("slotId", "c", "giftId", 5, "effect", "win", "side", "lula", "enabled", false),
      Rule("slotId", "d", "giftId", 5, "effect", "dance", "side", "lula"),
      Rule("slotId", "e", "giftId", 6, "effect", "final", "side", "ninguem"));
    // Rules a and b fire, with ids made of the event id and the slot id; the result reports the
    // effect and target of b, the last one fired.
    var result = session.Apply(Event("gift_received", "g1", "giftId", 5, "count", 3, "coins", 30));
    Assert.Equal(new object[] { "boost", "flavio" }, new[] { result["effect"], result["target"] });
    var fired = rows.Where(r => (string)r["action"] == "local-live-event").Select(r => (Dictionary<string, object>)r["data"]).ToList();
    Assert.Equal(new[] { "g1:a", "g1:b" }, fired.Select(e => e["id"]));
    // Rule a's event targets flavio with an amount of 20 and carries the gift's 30 coins, though
    // the rule names lula and 50.
    Assert.Equal(new object[] { "flavio", 20L, 30L }, new[] { fired[0]["target"], fired[0]["amount"], fired[0]["coins"] });
    Assert.Equal("no-rule", session.Apply(Event("gift_received", "g2", "giftId", 6))["reason"]);
    // Gifts count 3 for g1 plus 1 for g2, even though g2 matched no rule.
    Assert.Equal(4L, Last("local-live-stats")["gifts"]);
    session.Apply(Event("comment", "c1", "message", "oi"));
    Assert.Equal("comment", Last("local-live-event")["source"]);
  }

  [Fact]
  public void MelanciaAsmrCutsForCommentsFollowsAndGifts() {
    var session = Connected("melancia-asmr", Rule("giftId", 7, "cuts", 4), Rule("giftId", 9, "enabled", false));
    Assert.Equal(1L, session.Apply(Event("comment", "c1"))["cuts"]);
    Assert.Equal(0L, Last("local-live-event")["coins"]);
    Assert.Equal(5L, session.Apply(Event("live_cut", "f1", "source", "follow"))["cuts"]);
    Assert.Equal("unsupported", session.Apply(Event("live_cut", "x1", "source", "gift"))["reason"]);
    Assert.Equal(6L, session.Apply(Event("gift_received", "g1", "giftId", 5655, "count", 2, "unitCoins", 1))["cuts"]);
    // Gift 7's rule gives 4 cuts per unit, so a count of 2 gives 8. Gift 11 has no rule and gets 5
    // per unit: 4 × 5 = 20 cuts, and coins 4 × 5 = 20.
    Assert.Equal(8L, session.Apply(Event("gift_received", "g2", "giftId", 7, "count", 2, "unitCoins", 1))["cuts"]);
    Assert.Equal(20L, session.Apply(Event("gift_received", "g3", "giftId", 11, "count", 4, "unitCoins", 5))["cuts"]);
    Assert.Equal(new object[] { 5L, 20L }, new[] { Last("local-live-event")["unitCuts"], Last("local-live-event")["coins"] });
    // The disabled gift is refused and not counted, leaving gifts at 2 + 2 + 4 = 8.
    Assert.Equal("disabled", session.Apply(Event("gift_received", "g4", "giftId", 9))["reason"]);
    Assert.Equal(8L, Last("local-live-stats")["gifts"]);
  }

  [Fact]
  public void BensonLiveMapsGiftsAndGrantsPriorityQuestions() {
    // Gift 99 has no id rule, but its name "rosa" matches rule "Rosa" in any case. An empty viewer
    // becomes "visitante", with a reaction of 1.
    var session = Connected("benson-live", Rule("giftId", 5, "effect", "boss"), Rule("giftId", 0, "gift", "Rosa", "effect", "dance"), Rule("giftId", 6, "effect", "voar"));
    Assert.Equal("boss", session.Apply(Event("gift_received", "g1", "giftId", 5))["effect"]);
    Assert.Equal("dance", session.Apply(Event("gift_received", "g2", "giftId", 99, "gift", "rosa", "viewer", ""))["effect"]);
    Assert.Equal(new object[] { "visitante", 1 }, new[] { Last("local-live-event")["user"], Last("local-live-event")["reaction"] });
    Assert.Equal("no-rule", session.Apply(Event("gift_received", "g3", "giftId", 6))["reason"]);
    // A comment after a gift from the same viewer is marked as a priority question; the next
    // comment is not.
    session.Apply(Event("comment", "c1", "message", "pergunta"));
    Assert.Equal(true, Last("local-live-event")["priorityQuestion"]);
    session.Apply(Event("comment", "c2"));
    Assert.False(Last("local-live-event").ContainsKey("priorityQuestion"));
    // Ten gifts from viewers v1 to v10 mark a priority reset on the tenth. Afterwards, only v10's
    // comment is a priority question, not v1's.
    for (int i = 1; i <= 10; i++) session.Apply(Event("gift_received", "b" + i, "giftId", 5, "viewerId", "v" + i));
    Assert.Equal(true, Last("local-live-event")["priorityReset"]);
    session.Apply(Event("comment", "c3", "viewerId", "v1"));
    Assert.False(Last("local-live-event").ContainsKey("priorityQuestion"));
    session.Apply(Event("comment", "c4", "viewerId", "v10"));
    Assert.Equal(true, Last("local-live-event")["priorityQuestion"]);
  }
}
