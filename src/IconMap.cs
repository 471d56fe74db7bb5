/*
 * Turns one sung word into an emoji, or null when nothing fits. For normalises the word, tries an
 * exact dictionary hit, then the suffix-stripped candidates that Stems yields, and last the
 * Categories stems found inside the word; the first hit at any stage ends the search. Both tables
 * are static and only read after type initialisation, so calls need no setup and share no changing
 * state.
 */
namespace LyrAh;

using System.Text.RegularExpressions;

/// <summary>
/// Each ["key"]= entry in the Map initializer is an indexer assignment, so a key listed twice keeps
/// its later value instead of throwing: "gold" ends as 🪙. Keys are lowercase words, matching what
/// For builds before lookup.
/// </summary>
public static class IconMap
{
    // Dictionary word -> emoji/icon
    static readonly Dictionary<string, string> Map = new()
    {
        // A-Z full set (most common: nouns/adjectives/verbs users sing)
        ["angel"]="👼", ["baby"]="👶", ["black"]="⚫", ["blood"]="🩸", ["blue"]="🔵", ["bone"]="🦴",
        ["boy"]="👦", ["brain"]="🧠", ["broken"]="💔", ["burn"]="🔥", ["call"]="📞", ["car"]="🚗",
        ["cash"]="💵", ["city"]="🏙️", ["clock"]="🕐", ["coin"]="🪙", ["cold"]="❄", ["crown"]="👑",
        ["cry"]="😢", ["dance"]="💃", ["dark"]="🌑", ["dead"]="💀", ["devil"]="😈", ["diamond"]="💎",
        ["die"]="💀", ["door"]="🚪", ["down"]="⬇️", ["dream"]="💭", ["dreams"]="💭", ["drink"]="🥃",
        ["drive"]="🚗", ["dry"]="💦", ["earth"]="🌍", ["eye"]="👁", ["eyes"]="👀", ["fall"]="🍂", ["fire"]="🔥",
        ["flame"]="🔥", ["flower"]="🌸", ["fly"]="🕊", ["forever"]="♾", ["ghost"]="👻", ["girl"]="👧",
        ["god"]="🙏", ["gold"]="⭐", ["green"]="🟢", ["guitar"]="🎸", ["happy"]="🙂", ["hear"]="👂",
        ["heart"]="❤️", ["heaven"]="☁", ["hell"]="🔥", ["high"]="🚀", ["hold"]="✋", ["home"]="🏠",
        ["hot"]="🔥", ["house"]="🏠", ["key"]="🔑", ["king"]="🤴", ["kiss"]="💋", ["life"]="🌱", ["light"]="💡", 
        ["lips"]="👄", ["lock"]="🔒", ["loud"]="🔊", ["love"]="❤", ["lucky"]="😊", ["man"]="👨", 
        ["mind"]="🧠", ["money"]="💰", ["moon"]="🌙", ["morning"]="🌅", ["music"]="🎵", ["name"]="✍️",
        ["night"]="🌙", ["ocean"]="🌊", ["old"]="👴", ["pain"]="💔", ["paper"]="📰", ["phone"]="📱", 
        ["piano"]="🎹", ["plane"]="✈️", ["pray"]="🙏", ["queen"]="👸", ["rain"]="🌧️", ["red"]="🔴",
        ["road"]="🛣️", ["rocket"]="🚀", ["rose"]="🌹", ["run"]="🏃", ["runs"]="🏃", ["sad"]="😢", 
        ["sea"]="🌊", ["sing"]="🎤", ["sky"]="⛅", ["slows"]="🐢", ["smile"]="🙂", ["smoke"]="🚬", ["snow"]="❄",
        ["song"]="🎵", ["soul"]="👻", ["star"]="⭐", ["stars"]="✨", ["storm"]="⛈", ["sun"]="☀️",
        ["tears"]="💧", ["time"]="🕐", ["walk"]="🚶", ["war"]="⚔", ["water"]="💧", ["wave"]="🌊",
        ["white"]="⚪", ["wind"]="💨", ["wine"]="🍷", ["woman"]="👩", ["world"]="🌍", ["you"]="🧍", ["your"]="🧍",

        ["alive"]="❤️", ["alone"]="😶", ["arms"]="🤲", ["away"]="🚶", ["bad"]="😡", ["beautiful"]="🌹",
        ["believe"]="🙏", ["body"]="🧍", ["book"]="📖", ["boyfriend"]="👨", ["breath"]="🌬️",
        ["bright"]="☀️", ["bullet"]="🔫", ["butterfly"]="🦋", ["chain"]="⛓️", ["chance"]="🎲",
        ["change"]="🔄", ["child"]="👧", ["chocolate"]="🍫", ["circle"]="⭕", ["closer"]="🤗",
        ["cloud"]="☁️", ["coffee"]="☕", ["crazy"]="🤪", ["cry"]="😢", ["daddy"]="👨", ["danger"]="⚠️",
        ["darkness"]="🌑", ["daylight"]="🌞", ["dead"]="💀", ["death"]="☠️", ["deep"]="🌊", ["desire"]="🔥",
        ["diamond"]="💎", ["die"]="💀", ["door"]="🚪", ["down"]="⬇️", ["dreamer"]="💭", ["drink"]="🍸",
        ["drive"]="🚗", ["drop"]="💧", ["drug"]="💊", ["earth"]="🌍", ["easy"]="😌", ["electric"]="⚡",
        ["enemy"]="😈", ["energy"]="⚡", ["everyday"]="📅", ["evil"]="😈", ["eye"]="👁️", ["face"]="😊",
        ["fade"]="🌫️", ["faith"]="🙏", ["fall"]="🍂", ["famous"]="⭐", ["fast"]="💨", ["fear"]="😱",
        ["feel"]="💓", ["feeling"]="💓", ["fight"]="🥊", ["finger"]="☝️", ["firework"]="🎆", ["flower"]="🌺",
        ["fly"]="🦋", ["forever"]="♾️", ["forget"]="💭", ["forgive"]="🙏", ["free"]="🕊️", ["friend"]="🤝",
        ["future"]="🔮", ["game"]="🎮", ["ghost"]="👻", ["girlfriend"]="👩", ["glass"]="🥂", ["glory"]="🏆",
        ["god"]="🙏", ["gold"]="🪙", ["goodbye"]="👋", ["gravity"]="🌍", ["gun"]="🔫", ["hair"]="💇",
        ["hand"]="✋", ["happy"]="😊", ["hate"]="😡", ["heartbreak"]="💔", ["heaven"]="☁️", ["hell"]="🔥",
        ["hero"]="🦸", ["high"]="🎈", ["history"]="📜", ["hold"]="🤲", ["hole"]="🕳️", ["holy"]="🙏",
        ["home"]="🏠", ["honey"]="🍯", ["hope"]="🌟", ["hot"]="🥵", ["hour"]="🕐", ["house"]="🏠", 
        ["ice"]="🧊", ["imagine"]="💭", ["insane"]="🤪", ["jealous"]="😤", ["jewel"]="💎", ["journey"]="🥾",
        ["joy"]="😄", ["jump"]="🦘", ["karma"]="☯️", ["key"]="🔑", ["kid"]="👦", ["killer"]="🔪", ["kingdom"]="👑",
        ["knife"]="🔪", ["knock"]="🚪", ["lady"]="👩", ["lamp"]="🪔", ["laugh"]="😂", ["legend"]="🏆",
        ["letter"]="✉️", ["liar"]="🤥", ["lie"]="🤥", ["life"]="🌱", ["lightning"]="⚡", ["lion"]="🦁",
        ["lip"]="👄", ["lock"]="🔒", ["lonely"]="😶", ["long"]="📏", ["lose"]="😢", ["lost"]="💔",
        ["loud"]="🔊", ["lover"]="💕", ["loyal"]="🐕", ["luck"]="🍀", ["mad"]="😡", ["magic"]="✨",
        ["man"]="👨", ["mask"]="🎭", ["memory"]="💭", ["middle"]="🎯", ["million"]="💰", ["mind"]="🧠",
        ["mirror"]="🪞", ["miss"]="💔", ["mistake"]="❌", ["momma"]="👩", ["money"]="💵", ["monster"]="👹",
        ["morning"]="🌅", ["mother"]="👩", ["mountain"]="⛰️", ["mouth"]="👄", ["move"]="💨", ["movie"]="🎬",
        ["music"]="🎵", ["name"]="📝", ["neck"]="📿", ["needle"]="💉", ["never"]="🚫", ["new"]="✨",
        ["nightmare"]="😱", ["nobody"]="😶", ["noise"]="🔊", ["nose"]="👃", ["number"]="🔢", ["ocean"]="🌊",
        ["old"]="👴", ["omen"]="🔮", ["one"]="1️⃣", ["open"]="🔓", ["pain"]="😖", ["paint"]="🎨",
        ["paper"]="📄", ["paradise"]="🌴", ["party"]="🎉", ["past"]="🕙", ["peace"]="☮️", ["people"]="👥",
        ["perfect"]="✨", ["phone"]="📱", ["photo"]="📸", ["picture"]="🖼️", ["pink"]="🌸", ["place"]="📍",
        ["plane"]="✈️", ["planet"]="🪐", ["play"]="▶️", ["poison"]="☠️", ["police"]="🚔", ["power"]="⚡",
        ["pray"]="🙏", ["pretty"]="🌸", ["price"]="🏷️", ["pride"]="🦁", ["prince"]="🤴", ["princess"]="👸",
        ["promise"]="🤝", ["purple"]="🟣", ["queen"]="👑", ["question"]="❓", ["quiet"]="🤫", ["race"]="🏎️",
        ["radio"]="📻", ["rage"]="😡", ["rainbow"]="🌈", ["rap"]="🎤", ["real"]="💯", ["rebel"]="😎",
        ["red"]="🔴", ["regret"]="😞", ["remember"]="💭", ["rich"]="💰", ["ride"]="🚗", ["ring"]="💍",
        ["riot"]="🔥", ["rise"]="🌅", ["river"]="🌊", ["road"]="🛣️", ["rock"]="🪨", ["rocket"]="🚀",
        ["roll"]="🎲", ["roof"]="🏠", ["room"]="🚪", ["rose"]="🌹", ["royal"]="👑", ["run"]="🏃",
        ["sad"]="😢", ["safe"]="🛡️", ["sail"]="⛵", ["sand"]="🏖️", ["savage"]="😈", ["save"]="🛡️",
        ["scar"]="🩹", ["scream"]="😱", ["sea"]="🌊", ["secret"]="🤫", ["seed"]="🌱", ["shadow"]="👤",
        ["shake"]="🤝", ["shame"]="😞", ["shine"]="✨", ["ship"]="🚢", ["shoe"]="👟", ["shot"]="🔫",
        ["show"]="🎬", ["sick"]="🤒", ["sign"]="🪧", ["silence"]="🤫", ["silver"]="🥈", ["sin"]="😈",
        ["sing"]="🎤", ["singer"]="🎤", ["single"]="😶", ["sister"]="👩", ["skin"]="✋", ["skyline"]="🌆",
        ["sleep"]="😴", ["slow"]="🐢", ["smile"]="😊", ["smoke"]="💨", ["snake"]="🐍", ["snow"]="❄️",
        ["soldier"]="🪖", ["song"]="🎵", ["sorry"]="😞", ["soulmate"]="💕", ["sound"]="🔊",
        ["space"]="🌌", ["spark"]="✨", ["speed"]="💨", ["spell"]="✨", ["spider"]="🕷️", ["spirit"]="👻",
        ["stage"]="🎭", ["starlight"]="🌟", ["stay"]="🛋️", ["stone"]="🪨", ["storm"]="⛈️", ["story"]="📖",
        ["street"]="🛣️", ["strong"]="💪", ["studio"]="🎙️", ["summer"]="🌞", ["sunset"]="🌇", ["sunshine"]="🌞",
        ["superstar"]="🌟", ["sweet"]="🍬", ["swim"]="🏊", ["sword"]="⚔️", ["table"]="🍽️", ["tail"]="🐕",
        ["talk"]="🗣️", ["tall"]="🦒", ["taste"]="👅", ["tattoo"]="🪉", ["taxi"]="🚕", ["tear"]="💧",
        ["tears"]="😢", ["telephone"]="☎️", ["tell"]="🗣️", ["temple"]="🛕", ["temptation"]="🍎", ["throne"]="👑",
        ["thunder"]="⚡", ["ticket"]="🎫", ["tiger"]="🐯", ["tight"]="🤲", ["time"]="🕐", ["tired"]="😴",
        ["tongue"]="👅", ["tonight"]="🌃", ["tooth"]="🦷", ["top"]="🔝", ["touch"]="✋", ["tough"]="💪",
        ["tower"]="🗼", ["town"]="🏘️", ["toy"]="🥸", ["train"]="🚂", ["trap"]="🪤", ["travel"]="🧳",
        ["treasure"]="💎", ["tree"]="🌳", ["trick"]="🎭", ["trip"]="🧳", ["trophy"]="🏆", ["trouble"]="⚠️",
        ["truck"]="🚚", ["true"]="💯", ["trust"]="🤝", ["truth"]="💯", ["try"]="💪", ["tune"]="🎵",
        ["turn"]="🔄", ["two"]="2️⃣", ["ugly"]="😣", ["umbrella"]="☂️", ["under"]="⬇️", ["universe"]="🌌",
        ["up"]="⬆️", ["vampire"]="🧛", ["victory"]="🏆", ["video"]="📹", ["villain"]="😈", ["violin"]="🎻",
        ["voice"]="🎤", ["wait"]="⌛", ["wake"]="⏰", ["walk"]="🚶", ["wall"]="🧱", ["wander"]="🥾",
        ["want"]="🔥", ["war"]="⚔️", ["warm"]="🤗", ["warrior"]="⚔️", ["wash"]="🚿", ["waste"]="🗑️",
        ["watch"]="⌚", ["water"]="💧", ["wave"]="🌊", ["weak"]="😞", ["weapon"]="⚔️", ["weather"]="🌤️",
        ["wedding"]="💒", ["weekend"]="🎉", ["weird"]="😜", ["west"]="🌇", ["wet"]="💦", ["wheel"]="🎡",
        ["whip"]="🚗", ["whiskey"]="🥃", ["white"]="⚪", ["wicked"]="😈", ["wide"]="🌍", ["wife"]="👩",
        ["wild"]="🐆", ["win"]="🏆", ["wind"]="🌬️", ["window"]="🪟", ["wine"]="🍷", ["wing"]="🪽",
        ["winner"]="🏆", ["winter"]="☃️", ["wire"]="🔌", ["wish"]="🌠", ["witch"]="🧙", ["wolf"]="🐺",
        ["woman"]="👩", ["wonder"]="💭", ["wood"]="🪵", ["word"]="📝", ["work"]="💼",
        ["worldwide"]="🌍", ["worry"]="😟", ["worth"]="💎", ["wrist"]="⌚", ["wrong"]="❌",
        ["young"]="👶", ["zero"]="0️⃣", ["zone"]="🎯"
    };

    // Detection: first category stem (in list order) contained in word
    static readonly (string stem, string icon)[] Categories =
    {
        ("heart","❤️"),("star","⭐"),("moon","🌙"),("night","🌃"),("fire","🔥"),("rain","🌧️"),
        ("dream","💭"),("dance","💃"),("love","❤️"),("angel","👼"),("devil","😈"),("ghost","👻"),
        ("king","👑"),("queen","👑"),("kiss","💋"),("rose","🌹"),("gold","🪙"),("blood","🩸"),
        ("storm","⛈️"),("ocean","🌊"),("baby","👶"),("girl","👧"),("boy","👦"),("sun","☀️")
    };

    // Returns the best icon for word, or null
    public static string? For(string word)
    {
        // Lowercasing comes before the filter so capitals survive it; every char outside a-z and
        // the Arabic block U+0600–U+06FF is then dropped, so "Don't!" becomes "dont" and "Hearts,"
        // becomes "hearts". Map uses the default case-sensitive comparer, which is why lowercasing
        // is needed.
        string w = Regex.Replace(word.ToLowerInvariant(), @"[^a-z\u0600-\u06FF]", "");
        // Input made only of digits, punctuation or other scripts leaves nothing to match, so it
        // returns null before any lookup.
        if (w.Length == 0) return null;
        // An exact key wins over every stemmed or category match, so "stars" gives ✨ even though
        // cutting the s would give ⭐.
        if (Map.TryGetValue(w, out string? ic)) return ic;

        // Light stemming for plurals, tenses and adverbs
        foreach (string stem in Stems(w))
        {
            // Stems is a lazy iterator, so candidates come one at a time and the loop stops at the
            // first key found. For "bones" the "es" rule yields "bon", which misses, then the "s"
            // rule yields "bone" and returns 🦴.
            if (Map.TryGetValue(stem, out ic)) return ic;
        }

        // Category containment
        foreach (var (stem, icon) in Categories)
        {
            // Only words longer than a stem are tested, since every stem here is also a Map key
            // and an exact match already returned. Earlier stems in the list win: "nightfire"
            // holds "night" and "fire" and gives 🌃, and "moonlight" gives 🌙.
            if (w.Length > stem.Length && w.Contains(stem)) return icon;
        }
        // Reached when no exact, stemmed or contained match exists, for instance for a word made
        // only of Arabic letters, since no key or stem in these tables holds them.
        return null;
    }

    /// <summary>
    /// Yields candidate base forms of an already normalised key. Each rule is a separate if, so one
    /// word can yield from several rules, and yield order is the priority For applies; candidates
    /// are not checked here.
    /// </summary>
    static IEnumerable<string> Stems(string key)
    {
        // "-ies" plurals become "-y": "cities" gives "city". The length limit skips "dies", which
        // falls through to the "s" rule and yields "die".
        if (key.EndsWith("ies") && key.Length > 4) yield return key[..^3] + "y";
        // Drops "es" as in "kisses" giving "kiss"; the next rule still yields the bare "s" cut as
        // a fallback.
        if (key.EndsWith("es") && key.Length > 3) yield return key[..^2];
        // Covers plain plurals and third person verbs such as "burns" giving "burn"; the guard
        // keeps two-letter words whole.
        if (key.EndsWith("s") && key.Length > 2) yield return key[..^1];
        // "-ing" forms need more than five letters, so "ring" and "king" are never cut.
        if (key.EndsWith("ing") && key.Length > 5)
        {
            // Plain cut: "burning" gives "burn".
            yield return key[..^3];
            // Restores a dropped e: "dancing" first yields "danc", which misses, then "dance".
            yield return key[..^3] + "e";
            // key[^4] and key[^5] are the two letters before "ing"; when they match one is dropped
            // too, so "running" yields "run". The length > 6 check leaves at least three letters.
            if (key.Length > 6 && key[^4] == key[^5]) yield return key[..^4];
        }
        // "-ed" needs more than four letters, so "bed" and "shed" stay whole.
        if (key.EndsWith("ed") && key.Length > 4)
        {
            // Cuts the whole "ed": "burned" gives "burn".
            yield return key[..^2];
            // Cuts only the "d", for verbs ending in e: "danced" gives "dance".
            yield return key[..^1];
        }
        // Adverbs lose "ly": "deeply" gives "deep"; the length limit keeps "fly" and "only"
        // intact.
        if (key.EndsWith("ly") && key.Length > 4) yield return key[..^2];
    }
}
