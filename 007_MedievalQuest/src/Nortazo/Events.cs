/*
 * Holds a fixed table of road encounters and draws one of them for a given terrain. Every entry is
 * built through E and stored in the All array. Each carries a kind (fight, trap, loot, merchant,
 * flavor or omen), a biome tag, a stat name, a title, a line of text and an optional foe name.
 * Roll first folds "mountain" into "waste" and "sea" into "any". It then narrows All to the
 * entries tagged "any" or tagged with that terrain, and hands the pool to MedievalQuest.Dice.Pick.
 * Roll reads All and keeps no state of its own between calls.
 */
using System.Linq;

namespace Nortazo;

/// <summary>
/// A static holder with no instance state. All is built once when the type is first used, so every
/// call to Roll filters the same table.
/// </summary>
public static class Events
{
    /// <summary>
    /// The encounter table is in no sorted order: rows of one kind or biome are spread through it.
    /// The biome tags used are any, road, forest, desert, waste, swamp, ruin and farm. No row is
    /// tagged mountain or sea, which is why Roll remaps those two names. Fourteen rows are tagged
    /// any and so fall into every pool. Foe is set only on fight rows, and on all of them except
    /// Labyrinth debt and Mercenary bows, so Foe can be an empty string even when Kind is fight.
    /// </summary>
    public static readonly RoadEvent[] All =
    [
        E("fight", "any", "Combat", "Broken Lands raiders", "Orcs out of the shattered hills, still feuding with each other until they are not.", "orc raider"),
        E("fight", "road", "Combat", "Thyidan patrol", "Harsh-trained foot who want your name, your writ, and your purse if the name is wrong.", "Thyidan sergeant"),
        E("fight", "road", "Combat", "Ten Month ghosts", "Deserters who never heard 804 AE ended. They still hold a ditch as if it were a border.", "war-deserter"),
        E("fight", "forest", "Archery", "High Forest warning", "Elven arrows in the trees. The road was marked. You were not on it long enough.", "Celendil warden"),
        E("fight", "forest", "Stealth", "Calenmar verge-rangers", "Wood-elves who fled west, not south. They unmake roads. They have noticed yours.", "Calenmar ranger"),
        E("fight", "desert", "Combat", "Vashar outriders", "Horse-clan riders. They will not siege a city. They will make a road impossible.", "Vashar rider"),
        E("fight", "desert", "Magick", "Temple Track zealots", "War-clerics of the inherited houses. Devotion is law. Your face is an insult.", "Na`Ban war-cleric"),
        E("fight", "waste", "Combat", "Waste-clan spears", "Hearth-Law folk who do not send envoys south. Poison-gods are a killing offense. So is staring.", "Hordlion spear"),
        E("fight", "waste", "Combat", "Dragon Den scavengers", "Things that pick wyrm-leavings. Lawful dragons under Draxor treat the calderas as court. These do not.", "caldera scavenger"),
        E("fight", "swamp", "Combat", "Brac things", "The swamp’s open wound. Hobbit wardens take raids personally. These are why.", "brac-thing"),
        E("fight", "swamp", "Stealth", "Moor-wights", "Fog that keeps names. Duke Ciliric’s lookouts do not come here after dark.", "moor-wight"),
        E("fight", "ruin", "Combat", "Steel-grave walkers", "Old shields in the grass learned to stand up.", "grave-walker"),
        E("fight", "ruin", "Magick", "Cirend’s leftover", "An old word for an old god. Berrakor filled the hole. Something still answers the old name.", "poison-cultist"),
        E("fight", "farm", "Combat", "Wolf winter", "Cein’s clergy walked with the grain-carts in 19 AE. The wolves remember the streets.", "winter wolf"),
        E("fight", "farm", "Combat", "Vidush memory", "Orcs who have not forgotten Asauldon’s dirt was theirs.", "Vidush holdfast orc"),
        E("fight", "road", "Combat", "Hornspire company", "A small, expensive, feared mercenary knot. Gharom is mustering. Pellaria has noticed.", "Hornspire sell-horn"),
        E("fight", "any", "Combat", "Goblin feud", "Clans who bleed east toward Glegnar and west toward Pellaria. Today they bleed you.", "goblin"),
        E("fight", "road", "Combat", "Angillon press-gang", "Ciliric eats seed-corn to look terrifying. These boots want another neck.", "Angillon pressman"),
        E("fight", "forest", "Combat", "Drow in the roots", "Kharadum sealed a deep gate in 714 AE. Not all of them stayed sealed.", "Westwall drow"),
        E("fight", "desert", "Combat", "Salt-war leftover", "Thu`Shalith lost the western wells in 644–646 AE and has not forgiven the sand.", "well-raider"),
        E("trap", "any", "Perception", "Hidden snare", "A hunter’s wire. Or a tax. The difference is who collects.", ""),
        E("trap", "road", "Perception", "Collapsed culvert", "The Dawn Road eats carts. It will eat a shin if you trot.", ""),
        E("trap", "forest", "Perception", "Unmarked green", "Leaving the marked road is how you become a story.", ""),
        E("trap", "desert", "Wisdom", "Dry well lie", "A well-bed that remembers Kanar’s rain and offers none.", ""),
        E("trap", "desert", "Constitution", "Hammada heat", "Stone-desert. Desert war is a well-war or it is suicide. You are not at a well.", ""),
        E("trap", "waste", "Constitution", "Black ice", "Winter warfare in the wastes is a death sentence for anyone who is not a waste-clan.", ""),
        E("trap", "swamp", "Constitution", "Brac fever", "Thoresa is called simply Death in most of Nortazo. The swamp does not argue the name.", ""),
        E("trap", "ruin", "Perception", "Old murder-hole", "Shieldhaven-work, or a copy. Rank is law. Gravity is too.", ""),
        E("trap", "ruin", "Intellect", "Glyph of Cirend", "Old poison-god. Berrakor inherited the houses. The stone did not get the memo.", ""),
        E("trap", "farm", "Agility", "Mill-race", "Pellaria’s fords eat the careless. So do mill-races.", ""),
        E("trap", "road", "Perception", "Thyidan checkpoint pit", "Areigan’s folk like a name. They like a fall more.", ""),
        E("trap", "forest", "Stealth", "Calenmar deadfall", "The Axe Peace is one dead logger from breaking. This log was not a logger.", ""),
        E("loot", "any", "Perception", "A glint", "Someone dropped a purse and a life. You can only carry one of those home.", ""),
        E("loot", "road", "Perception", "Wreck-rights", "Orrukhal writes wreck-rights. The Dawnlands just take them.", ""),
        E("loot", "forest", "Perception", "Elf-fletching cache", "Celendil fletching. They will not sell it. They sometimes lose it.", ""),
        E("loot", "desert", "Perception", "Salt-glass", "Yssara glass, cracked. Still worth a stall in Tirell.", ""),
        E("loot", "desert", "Perception", "Temple gems", "Canyon-wall stones. Na`Ban exports them. The dead do not.", ""),
        E("loot", "waste", "Perception", "Kanar bronze", "Ice-iron and Kanar bronze reach Shieldhaven through middlemen who will not name the north road.", ""),
        E("loot", "swamp", "Perception", "Hobbit cask", "Pipe-weed and wine. The Seven will fine you if they catch the story.", ""),
        E("loot", "ruin", "Perception", "Grave-steel", "A rank of steel the stall would not sell you yet. The dead have no license.", ""),
        E("loot", "farm", "Perception", "Grain-tithe bag", "Cein’s folk walked with the carts. Someone did not.", ""),
        E("loot", "road", "Perception", "Shieldhaven contract", "Training-silver. Kessara’s folk get paid. This courier did not finish.", ""),
        E("merchant", "any", "Charm", "Wandering stall", "A cart, a tarp, a person who will not give a town’s name. License still applies.", ""),
        E("merchant", "road", "Charm", "Dawn Road factor", "Riwen’s guild-rights date to 61 DE. This one still quotes them.", ""),
        E("merchant", "desert", "Charm", "Yssara water-seller", "The prince owns no well. This woman sells cups as if she did.", ""),
        E("merchant", "desert", "Charm", "Vashar horse-trader", "Horses, salt, glass-sand, desert guides. Guest-salt first.", ""),
        E("merchant", "farm", "Charm", "Pellaria miller", "Wheat at a price the Dawnlands still call cruel and still pay.", ""),
        E("merchant", "forest", "Charm", "Glimmerdelve tinker", "Lenses, pump-screws, survey-tools. Useful on purpose. Will not melt the glass for Sharinnor.", ""),
        E("merchant", "road", "Charm", "Orrukhal salt-cod", "Dusksea cargo that walked farther than the cogs. Harbor-law on a dirt road.", ""),
        E("flavor", "any", "Perception", "A posted law", "Salir’s judges like paper. Someone nailed a copy to a tree. The tree is not a court.", ""),
        E("flavor", "any", "Wisdom", "812 AE", "The year is 812 After Empire. The palace in Tirell was stormed 812 years ago. Rhomal Maximus founded Meronia. Darious still sits.", ""),
        E("flavor", "road", "Perception", "No border stone", "The Ten Month War moved no stones. Pride still camps in the ditches.", ""),
        E("flavor", "forest", "Perception", "Marked road", "Celendil: humans tolerated on marked roads. The mark is a carved sun-disk. Do not touch it.", ""),
        E("flavor", "forest", "Wisdom", "The ones who ran west", "Calenmar calls Celendil the garden cousins. Formal letters. Few visits.", ""),
        E("flavor", "desert", "Perception", "Nine Palms rumor", "Speaker Sarya Qel is in year five of seven. The banners are already counting.", ""),
        E("flavor", "desert", "Wisdom", "Poisoned once", "The Salt Road was poisoned once. Watched always. You taste the watch more than the salt.", ""),
        E("flavor", "waste", "Perception", "Black goats", "Left on the Dragon Den marches so Draxor’s court treats Hordlion as weather, not meat.", ""),
        E("flavor", "waste", "Wisdom", "Hearth-Law", "No poison-gods. No temple taller than a standing man. One shared fire in winter.", ""),
        E("flavor", "swamp", "Perception", "Unynia’s dirt", "Hobbits do not miss the tall folk who used to tax them. The swamp misses no one.", ""),
        E("flavor", "ruin", "Intellect", "Draygon math", "Prerihar ended the war nine hundred years ago. Berrakor rose about seven hundred. Elril-Galas about four.", ""),
        E("flavor", "farm", "Charm", "Governor’s election", "Meronia’s towns elect a governor every five years. The crown may overrule. Darious usually does not.", ""),
        E("flavor", "road", "Perception", "Shieldhaven grain", "Without Pellaria and Asauldon wagons the barracks starves in a season. You can hear the wagons a mile off.", ""),
        E("flavor", "any", "Wisdom", "Gods almost never walk", "Villages go years without seeing a spell. When they do, they remember it as weather with opinions.", ""),
        E("omen", "any", "Wisdom", "Galudric’s stand", "A stand that should have broken does not. Knights talk about this. They do not schedule it.", ""),
        E("omen", "any", "Wisdom", "Berrakor’s alley", "Spite. Assassins. Special hate for Galudric’s folk. You feel watched from the ditch.", ""),
        E("omen", "farm", "Wisdom", "Cein’s quiet", "Rain and soil, or the lack. Least often in court histories. Most prayed-to in Nortazo.", ""),
        E("omen", "road", "Perception", "Elyrka’s contempt", "She despises those who pray first and plan second. A greatsword-shaped cloud. Probably weather.", ""),
        E("omen", "desert", "Magick", "Katherynn’s glass", "Yssara’s dome catches a sun that is not quite the sun. The Mirror-Prince would call it adjudication.", ""),
        E("omen", "forest", "Magick", "Eléniel in the leaf", "Calenmar’s public god. The unmarked green listens. You should not have left the verge.", ""),
        E("omen", "ruin", "Magick", "Thoresa’s four days", "The plague-vessel rite is banned in Meronia and practiced in Thu`Shalith. The stone knows which.", ""),
        E("omen", "waste", "Wisdom", "Hordlion spit", "They spit if asked about Nog`lilion. You asked the wind. The wind spat.", ""),
        E("omen", "any", "Intellect", "Merallyra’s motto", "There is no power that is not knowledge. Wasted minds end mad in alleys. A page flutters with no wind.", ""),
        E("fight", "ruin", "Combat", "Labyrinth debt", "Hornspire law is challenge, debt, and the maze. Someone’s younger son is collecting.", ""),
        E("fight", "farm", "Combat", "Orc summer", "The Ford Way closes in orc summers. It is not summer. They did not get the letter.", "Broken Lands orc"),
        E("loot", "waste", "Perception", "Mammoth ivory", "Hordlion does not admit to trade. The ivory in the snow disagrees.", ""),
        E("loot", "desert", "Perception", "Well of cups", "Guest-salt leftover. Vashar law. Take the copper, leave the salt.", ""),
        E("trap", "swamp", "Agility", "Mangrove lie", "The Jade Reaches are warmer and wetter. This is not them. The mud does not care.", ""),
        E("trap", "ruin", "Combat", "Falling merlon", "Shieldhaven walls are the point of the city. This ruin wanted to be Shieldhaven. It failed.", ""),
        E("flavor", "road", "Charm", "Glaryn accent", "They still talk like a Meronian town. Areigan fines the vowels.", ""),
        E("flavor", "any", "Charm", "No heir", "Darious is in his middle years, still respected, without a publicly acknowledged heir of full majority.", ""),
        E("flavor", "desert", "Perception", "Yssara’s cistern", "Assassination is rare because everyone drinks from the same water. You are not in Yssara. Act like you are.", ""),
        E("merchant", "swamp", "Charm", "Hobbit constable", "A token constable of Meriagrin with a box of pipe-weed and a fine-book.", ""),
        E("merchant", "ruin", "Charm", "Grave-fence", "A man who buys steel from the grass and sells it as license-rank. He is lying about the license.", ""),
        E("fight", "road", "Archery", "Mercenary bows", "Sharinnor’s hired four hundred. A handful are on this road, not in the rumor.", ""),
        E("fight", "forest", "Combat", "Axe Peace logger", "808 AE almost broke the Axe Peace. This logger is still arguing with a tree. The tree brought friends.", "Pellaria logger"),
        E("loot", "forest", "Perception", "Leaf-wine", "Calenmar leaf-wine. Sold, not plundered — except this crock, which was both.", ""),
        E("loot", "road", "Perception", "Haven-master’s seal", "Orrukhal harbor-law on a wax stub. Worth coin to a factor in Tirell.", ""),
        E("trap", "desert", "Perception", "Poisoned well-mark", "The Salt Road’s old wound. A skull on a stick. You almost drank.", ""),
        E("trap", "waste", "Agility", "Dragon-bone ring", "Hordlion’s wall uses old dragon-bone. Loose pieces still cut.", ""),
        E("flavor", "any", "Perception", "Sparse land", "Ice, the Sand of Vashar, two great forests, the Broken Lands, dragons, two plagues. That is why the map is empty.", ""),
        E("flavor", "road", "Wisdom", "First levy", "A first levy of 1,700 from 250,000 is a campaign host that still leaves the harvest standing. These men know which end of a spear to hold.", ""),
        E("omen", "ruin", "Magick", "Syrith’s compact", "Orrukhal’s quiet deal with a bronze dragon in 560 DE. Tirell files it under sailor-talk. The ruin does not.", ""),
        E("omen", "farm", "Wisdom", "The Turning", "268 AE, first honest harvests in a generation. Priests of Cein called it a pardon. It was weather.", ""),
        E("fight", "any", "Combat", "Bandits with a crown-story", "Peacetime guards are for gates, markets, and bandits. You found the third.", "road bandit"),
        E("fight", "desert", "Combat", "Sand-rider between moots", "Unaligned. Not on Vashar’s count. Hungry.", "sand-rider"),
        E("loot", "ruin", "Intellect", "Kyth-Cuir page", "A scroll fragment. The cape’s rumor is 750 battle-mages. Likely eighty. The page is still worth a stall.", ""),
        E("merchant", "forest", "Charm", "Asaylia’s factor", "The only Sharinnor senator who still talks trade without a knife. Her cart has a knife anyway.", ""),
        E("flavor", "waste", "Perception", "War-Speaker", "Haldra Mak`Varr. The Mak' is a desert remnant. The rest of the name froze north.", ""),
        E("trap", "farm", "Perception", "Wolf-pit leftover", "19 AE. Wolves in two market-towns. Someone never filled the pit.", ""),
        E("fight", "swamp", "Magick", "Thoresa’s quiet work", "Death and plague. Head clerics owe a monthly sacrifice. This was not monthly.", "plague-vessel remnant"),
    ];

    /// <summary>
    /// A shorthand constructor that keeps each table row on one line. It copies the six arguments
    /// into a new RoadEvent through an object initializer. Foe defaults to the empty string, so
    /// rows that pass no foe get "" rather than null; no other field has a default. Arguments are
    /// stored exactly as given. The biome text must therefore match the spelling Roll compares
    /// against, since string == is an ordinal, case-sensitive test: a row tagged "Desert" would
    /// never match Roll("desert").
    /// </summary>
    static RoadEvent E(string kind, string biome, string stat, string title, string text, string foe = "")
        => new()
        {
            Kind = kind, Biome = biome, Stat = stat, Title = title, Text = text, Foe = foe,
        };

    /// <summary>
    /// Returns one encounter for a terrain name. It remaps the two terrain names that have no rows,
    /// builds a fresh array of matching rows, and asks Dice.Pick for one of them. For example,
    /// Roll("desert") builds a pool of the 14 any rows plus the 16 desert rows, 30 in all. A
    /// general row such as A glint can therefore turn up in the desert as well as anywhere else.
    /// Because the pool is rebuilt on each call, changes to All's elements show up on the next
    /// roll.
    /// </summary>
    public static RoadEvent Roll(string biome)
    {
        // Mountains have no rows of their own, so they borrow the waste rows. Roll("mountain")
        // gets the same 24-row pool as Roll("waste"): 10 waste rows plus the 14 any rows. No
        // merchant is tagged waste, so the only merchant that pool can offer is Wandering stall.
        if (biome == "mountain") biome = "waste";
        // Sea has no rows and is not folded into a land biome. Turning it into "any" makes the
        // filter below keep only the 14 rows tagged any, because Biome == biome then asks the same
        // question as Biome == "any".
        if (biome == "sea") biome = "any";

        // A row tagged any is kept for every terrain. A terrain name with no rows of its own, such
        // as an unrecognized string or null, leaves only the any rows, because the second test
        // never matches. ToArray runs the filter once, so the length check below and the call to
        // Dice.Pick see the same rows.
        var pool = All.Where(e => e.Biome == "any" || e.Biome == biome).ToArray();
        // Guards against an empty pool: if the filter kept nothing, the whole table is used
        // instead. Dice.Pick is therefore never handed an empty array from this method.
        if (pool.Length == 0) pool = All;
        // Whatever Dice.Pick returns is passed straight back. Roll adds no weighting of its own,
        // so any bias between general and terrain rows comes from the pool's makeup and from
        // Dice.Pick.
        return MedievalQuest.Dice.Pick(pool);
    }
}
