/*
 * Checks the data rules several screens rest on. Sample import must store every step with its
 * references remapped to the game's own rows. Export must survive a JSON round trip and still
 * play. Condition and step labels must read correctly. References are compared by content instead
 * of by id: Refs rewrites a step value through a lookup, SampleLook resolves ids inside the sample
 * DTO, and StoredLook resolves the same kinds through SQL limited to one game. AssertImported runs
 * these after importing both samples, and again after a reset.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules several jobs rest on: the sample import's remapping, the export read back, condition and step labels.</summary>
public class RuleTests
{
    /// <summary>
    /// Reads sample N's JSON from StreamingAssets/Android/sampleN/sample0N.json; the "sample0"
    /// prefix fits single-digit N only.
    /// </summary>
    static RootDto Sample(int n) => JsonUtility.FromJson<RootDto>(File.ReadAllText(
        Path.Combine(Application.dataPath, "StreamingAssets", "Android", "sample" + n, "sample0" + n + ".json")));

    static string One(Session s, string sql)
    {
        var rows = s.Query(sql).Rows;
        // Returns "?" when nothing matches, so a lookup that misses, or lands in another game,
        // never equals a sample's value.
        return rows.Count == 0 ? "?" : Convert.ToString(rows[0][rows[0].Keys.First()]);
    }

    /// <summary>What a step value points at, named by look(kind, id): scene, flag, item, state, simg, image.</summary>
    static string Refs(int type, string v, Func<string, string, string> look)
    {
        // Steps whose value has a ":" keep the id in w[0] and the second part in w[1].
        string[] w = v.Split(':');
        switch (type) {
            case Process.MOVE: return look("scene", v);
            // A flag step is "flagId:x"; only the id is looked up, and x is kept as written.
            case Process.FLAG: return look("flag", w[0]) + ":" + w[1];
            case Process.ADD_NUM: case Process.CLEAR_NUM: return look("flag", v);
            case Process.GET_ITEM: case Process.DELETE_ITEM: return look("item", v);
            case Process.CHANGE_STATE: return look("state", v);
            case Process.SHOW_IMAGE: case Process.HIDE_IMAGE: return look("simg", v);
            // "sceneImageId:imageId" becomes the scene image's lookup, then ">", then the image's
            // lookup.
            case Process.CHANGE_IMAGE: return look("simg", w[0]) + ">" + look("image", w[1]);
            case Process.IF_AND: case Process.IF_OR:
                // Conditions are space-separated "kind:id" or "kind:id=value". For example,
                // "flag:5=t" becomes "flag:" + look("flag","5") + "=t"; kinds ending in "item" are
                // looked up as items.
                return string.Join(" ", v.Split(' ').Select(c => {
                    string[] x = c.Split(':', '=');
                    return x[0] + ":" + look(x[0].EndsWith("item") ? "item" : "flag", x[1]) + (x.Length > 2 ? "=" + x[2] : "");
                }));
            // Values with no id in them, such as message text, are compared as they are.
            default: return v;
        }
    }

    static string SampleLook(RootDto d, string kind, string v)
    {
        int id = int.Parse(v);
        // Pairs each scene image with its scene, so a scene image is named by its picture and its
        // scene's background.
        var simgs = d.scenes.SelectMany(sc => sc.images.Select(i => (sc, i)));
        // Each kind resolves to paths or names that the stored rows also hold; flags join name and
        // type. Single throws unless exactly one match exists.
        return kind switch {
            "scene" => d.scenes.Single(x => x.id == id).backgroundImage,
            "flag" => d.flags.Single(x => x.id == id).name + d.flags.Single(x => x.id == id).type,
            "item" => d.items.Single(x => x.id == id).name,
            "state" => d.items.SelectMany(x => x.itemStates).Single(x => x.id == id).image,
            "simg" => simgs.Where(x => x.i.id == id).Select(x => x.i.image + "@" + x.sc.backgroundImage).Single(),
            _ => d.images.Single(x => x.id == id).image,
        };
    }

    /// <summary>The same through the stored rows; a row of another game is not found.</summary>
    static string StoredLook(Session s, int g, string kind, string v)
    {
        int id = int.Parse(v);
        // Each query has the game id as a condition, and the scene image query applies it to both
        // the scene and the image.
        return One(s, kind switch {
            "scene" => $"select i.path from scenes s join images i on i.id = s.background_image_id where s.id = {id} and s.game_id = {g}",
            "flag" => $"select name || type from flags where id = {id} and game_id = {g}",
            "item" => $"select name from items where id = {id} and game_id = {g}",
            "state" => $"select i.path from item_states t join images i on i.id = t.image_id where t.id = {id} and t.game_id = {g}",
            "simg" => $"select i.path || '@' || b.path from scene_images x join scenes s on s.id = x.scene_id join images i on i.id = x.image_id"
                + $" join images b on b.id = s.background_image_id where x.id = {id} and s.game_id = {g} and i.game_id = {g}",
            _ => $"select path from images where id = {id} and game_id = {g}",
        });
    }

    static void AssertImported(Session s, int g, RootDto d)
    {
        // Ordered by id, these rows follow the sample's step order, with the move buttons' steps
        // after.
        var rows = s.Query($"select * from processes where game_id = {g} order by id").Rows;
        // The sample's steps are stored in its order, then the move buttons' steps.
        int Row(int sampleId) => Array.FindIndex(d.processes, p => p.id == sampleId);
        for (int i = 0; i < d.processes.Length; i++) {
            var p = d.processes[i];
            var r = rows[i];
            Assert.Equal(p.type, (int)r["type"]);
            // Both values are run through Refs, one with sample lookups and one with stored ones,
            // so different ids still compare equal when they point at the same things.
            Assert.Equal(Refs(p.type, p.value, (k, v) => SampleLook(d, k, v)), Refs(p.type, (string)r["value"], (k, v) => StoredLook(s, g, k, v)));
            for (int k = 0; k < p.children.Length; k++) {
                var c = rows[Row(p.children[k])];
                // Child k of step p must have p's row as parent, share its event, and carry number
                // k.
                Assert.Equal((r["id"], r["event_id"], k), (c["parent_process_id"], c["event_id"], (int)c["number"]));
            }
        }
        // Each scene's right, left and bottom targets, skipping -1, become strings of background +
        // event type (2, 3, 4) + target background.
        var moves = d.scenes.SelectMany(sc => new[] { (2, sc.rightSceneId), (3, sc.leftSceneId), (4, sc.bottomSceneId) }
            .Where(m => m.Item2 != -1).Select(m => sc.backgroundImage + m.Item1 + SampleLook(d, "scene", m.Item2.ToString())));
        // The stored counterpart takes each event of type 2 to 4 and reads its step's value as the
        // target scene.
        var stored = s.Query($"select e.scene_id, e.type, p.value from processes p join events e on e.id = p.event_id where p.game_id = {g} and e.type in (2, 3, 4)")
            .Rows.Select(r => StoredLook(s, g, "scene", r["scene_id"].ToString()) + r["type"] + StoredLook(s, g, "scene", (string)r["value"]));
        Assert.Equal(moves.OrderBy(x => x), stored.OrderBy(x => x));
        // Sample steps plus move steps must be every stored row, so no extra step was made.
        Assert.Equal(d.processes.Length + moves.Count(), rows.Count);
        // Every step hangs on an event of this game's scenes or items.
        Assert.Equal("0", One(s, $"select count(*) from processes p where p.game_id = {g} and not exists (select 1 from events e"
            + $" left join scenes s on s.id = e.scene_id left join items i on i.id = e.item_id where e.id = p.event_id and {g} in (s.game_id, i.game_id))"));
        // The start and end scenes are compared by their background paths.
        Assert.Equal(SampleLook(d, "scene", d.startSceneId + "") + SampleLook(d, "scene", d.endSceneId + ""),
            StoredLook(s, g, "scene", One(s, $"select start_scene_id from games where id = {g}")) + StoredLook(s, g, "scene", One(s, $"select end_scene_id from games where id = {g}")));
        var paths = s.Query($"select path from images where game_id = {g}").Rows.Select(r => (string)r["path"]).ToList();
        // Rows may repeat a path, hence Distinct; the set must equal the DTO's image list.
        Assert.Equal(d.GetImages().OrderBy(x => x), paths.Distinct().OrderBy(x => x));
        // Each path sits in the game's own "g/" folder and its file exists.
        Assert.All(paths, p => Assert.True(p.StartsWith(g + "/") && File.Exists(Path.Combine(s.Data, "prodimages", p)), p));
    }

    [Fact]
    public void SampleImport_J2_J13_EveryStepPointsAtTheGamesOwnRows()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton");
        var d2 = Sample(2);
        // Sample 2 uses 15 distinct step types, and the import check runs over all of them.
        Assert.Equal(15, d2.processes.Select(p => p.type).Distinct().Count());
        AssertImported(s, 1, Sample(1));
        AssertImported(s, 2, d2);
        // J13: the reset imports sample 2 again, under new ids.
        string last = One(s, "select max(id) from processes");
        s.Run("tap ScrollViewContent/1", "OnClickReset", "ResetConfirmDialog.OnClickOk");
        Assert.Contains("リセットしました。", s.Screen);
        Assert.True(int.Parse(One(s, "select min(id) from processes where game_id = 2")) > int.Parse(last));
        AssertImported(s, 2, d2);
    }

    /// <summary>
    /// Flattens a DTO to lines for scenes (with links, start steps, click areas and scene images),
    /// steps, images, items with states, flags, and name with start and end, so two DTOs compare as
    /// one string.
    /// </summary>
    static string Flat(RootDto d) => string.Join("\n",
        d.scenes.Select(sc => $"{sc.id} {sc.backgroundImage} {sc.leftSceneId} {sc.rightSceneId} {sc.bottomSceneId} [{string.Join(",", sc.startEvent.processes)}] "
            + string.Join(";", sc.clickEvents.Select(e => $"{e.clickRect.GetRect()} [{string.Join(",", e.processes)}]")) + " "
            + string.Join(";", sc.images.Select(i => $"{i.id} {i.image} {i.visible} {i.rect.GetRect()}")))
        .Concat(d.processes.Select(p => $"{p.id} {p.type} {p.value} [{string.Join(",", p.children)}]"))
        .Concat(d.images.Select(i => $"{i.id} {i.image}"))
        .Concat(d.items.Select(i => $"{i.id} {i.name} {i.startState} " + string.Join(";", i.itemStates.Select(t => $"{t.id} {t.image} {t.events.Length}"))))
        .Concat(d.flags.Select(f => $"{f.id} {f.name} {f.type}"))
        .Append($"{d.gameName} {d.startSceneId} {d.endSceneId}"));

    [Fact]
    public void Export_ReadBack_SameGameAndPlayable()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton");
        // Game 2 is sample 2 as imported when the list opened.
        var dto = GameDm.GetGame(2).CreateDto();
        string json = JsonUtility.ToJson(dto);
        var back = JsonUtility.FromJson<RootDto>(json);
        // The JSON round trip must keep every field that Flat lists.
        Assert.Equal(Flat(dto), Flat(back));
        // The move buttons' steps are not exported; the changed-to image is.
        Assert.Equal(Sample(2).processes.Length, back.processes.Length);
        Assert.Equal(new[] { "2/door2.png" }, back.images.Select(i => i.image));
        // The player runs the read-back game as a downloaded one.
        string dir = Path.Combine(s.Data, "storage", "rt");
        Directory.CreateDirectory(Path.Combine(dir, "prodimages"));
        File.WriteAllText(Path.Combine(dir, "game.json"), json);
        foreach (var f in Directory.GetFiles(Path.Combine(s.Data, "prodimages", "2")))
            File.Copy(f, Path.Combine(dir, "prodimages", Path.GetFileName(f)));
        // Opening id=rt and tapping the centre shows sample 2's locked-door message.
        s.Run("openurl id=rt", "mouse 540 960", "OnClickBackground");
        Assert.Contains("扉には鍵がかかっている。", s.Screen);
    }

    [Fact]
    public void Cond_CreateLabel_EachConditionWord()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton");
        // Looks up a flag or item id by name within game 2.
        string Id(string table, string name) => One(s, $"select id from {table} where game_id = 2 and name = '{name}'");
        string lamp = Id("flags", "ランプ"), count = Id("flags", "スイッチ回数"), box = Id("items", "箱"), key = Id("items", "鍵");
        // Each case is a condition word, its label and its value index: t gives 0, f gives 1, and
        // "num:id=3" gives 3.
        var cases = new[] {
            ($"flag:{lamp}=t", "ランプがONなら", 0), ($"flag:{lamp}=f", "ランプがOFFなら", 1), ($"num:{count}=3", "スイッチ回数=3なら", 3),
            ($"use_item:{key}", "鍵を使っていたら", 0), ($"has_item:{box}", "箱を持っていたら", 1),
        };
        foreach (var (word, label, index) in cases) {
            var c = new Cond(7, word);
            // GetValueOrg gives the word back unchanged.
            Assert.Equal((label, index, word), (c.GetLabel(), c.GetValueIndex(), c.GetValueOrg()));
            // Item words resolve an item, and flag words resolve a flag.
            Assert.NotNull(word.Contains("item") ? c.GetItem() : c.GetFlag());
        }
    }

    [Fact]
    public void ProcessDm_GetLabel_EachStepType()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton");
        var labels = ProcessDm.GetProcessesInGame(2).Select(p => p.GetLabel()).ToList();
        // Every expected label, one for each of the 15 types, must appear among game 2's step
        // labels.
        Assert.Subset(labels.ToHashSet(), new[] {
            "移動:scene3", "メッセージ表示:扉が開いた！", "フラグ操作:扉の鍵->ON", "IF分岐(OR):鍵を使っていたら OR 扉の鍵がONなら",
            "アイテム削除:鍵", "画像変更:image4->image1", "効果音再生:ドアを開ける", "処理終了:", "数値加算:スイッチ回数",
            "IF分岐(AND):スイッチ回数=3なら", "数値リセット:スイッチ回数", "画像表示:image3", "画像非表示:image6",
            "アイテム取得:箱", "アイテム状態変更:itemState2",
        }.ToHashSet());
        // A scene image without an image yet.
        var bare = new SceneImageDm(sceneId: SceneDm.GetScenesInGame(2)[0].GetId());
        // A scene image saved with only its scene id and no picture.
        bare.Save();
        Assert.Equal("画像表示:画像未設定", new ProcessDm(type: Process.SHOW_IMAGE, value: bare.GetId() + "").GetLabel());
        // A change step from the bare scene image labels its source as "nothing".
        Assert.Equal("画像変更:nothing->image1", new ProcessDm(type: Process.CHANGE_IMAGE, value: bare.GetId() + ":" + One(s, "select id from images where game_id = 2 and name = 'image1'")).GetLabel());
    }
}
