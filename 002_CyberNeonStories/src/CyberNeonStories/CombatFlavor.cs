/*
 * Supplies one-line combat narration from twenty-nine fixed string pools, each named for a combat
 * outcome. Small public methods sit in front of the pools, and every method passes its pool to
 * One, which leaves the choice to Dice.Pick. Most methods map one event to one pool. Init picks a
 * pool by initiative result, while YourHit, HitIn and ShotIn pick by damage: 4 or less goes to a
 * light-hit pool, and higher damage goes to a pool for the kind of attack. The methods only return
 * text, and the only combat inputs they read are damage, initiative flags and the attacker's
 * weapon skill.
 */
using System;

namespace CyberNeonStories
{
    /// <summary>Flavor for Barrens combat. Each hit has categories; one line is chosen at random.</summary>
    public static class CombatFlavor
    {
        /// <summary>
        /// Read by Init when the roll is not tied and aFirst is true. Late covers the opposite
        /// order, and Tie overrides both.
        /// </summary>
        static readonly string[] Seize = new[]
        {
            "Rain on chrome. One of you moved first.",
            "The neon picks a favorite.",
            "A half-step in standing water. Enough.",
            "Muzzle-light, then the body.",
            "The stack's shadow belongs to someone already.",
            "Reaction software, or spite. Same result.",
            "The alley decides before the HUD does.",
            "A boot finds the slick tile first.",
            "LEDs strobe. One silhouette is earlier.",
            "The Barrens does not wait for manners.",
            "Chrome knows. Meat follows.",
            "A jack-light flicker. Then the lunge.",
            "Traffic somewhere else. Here, the first hand."
        };

        /// <summary>
        /// Init's pool when tied is false and aFirst is false, meaning the opposing side moves
        /// first.
        /// </summary>
        static readonly string[] Late = new[]
        {
            "The other coat is already turning.",
            "HUD still painting. They have painted.",
            "Feet still finding the wet.",
            "The neon is on their side of the puddle.",
            "A drawn breath too late to spend.",
            "The alley gave them the dumpster corner.",
            "Hands still near the deck. A mistake.",
            "Slick tile betrays a heel.",
            "They were inside the distance already.",
            "The night does not wait for a sync.",
            "A frame behind. Chrome does not forgive it.",
            "The first motion is theirs. The second will cost."
        };

        /// <summary>
        /// The shortest pool, with four lines. Init tests tied before aFirst, so every tied roll
        /// lands here whatever aFirst says.
        /// </summary>
        static readonly string[] Tie = new[]
        {
            "Two heartbeats, one puddle. The street flips a bit.",
            "Neither yields. Fate is a cheap RNG.",
            "Equal chrome. Then one cheats first.",
            "The rain cannot tell you apart. It picks anyway."
        };

        /// <summary>
        /// YourHit's pool for ranged firearm hits above 4 damage. A close strike never reaches it,
        /// even with a firearm-skill weapon.
        /// </summary>
        static readonly string[] Shot = new[]
        {
            "The magazine has an opinion.",
            "Muzzle flash paints the rain.",
            "A round finds the gap the tailor allowed.",
            "Sparks off a dumpster. The rest is meat.",
            "The shot does not know whose Barrens this is.",
            "Brass sings a short, ugly note.",
            "Neon catches the tracer and looks away.",
            "A neighbor's window learns a new hole.",
            "The barrel tells the truth and sits down.",
            "Gun-smell over wet concrete.",
            "No poetry. The round does not read.",
            "The stack flinches. Sensible stack.",
            "A cheap miracle of chemistry and spite."
        };

        /// <summary>
        /// YourHit's fallback for hits above 4 that match neither an eligible firearm nor unarmed.
        /// A null weapon or blank skill becomes "melee combat" and ends up here too.
        /// </summary>
        static readonly string[] Melee = new[]
        {
            "Chrome teeth, close work.",
            "The blade finds a seam the street-doc left.",
            "Puddle-water spatters like applause.",
            "A pipe, a knife, a thesis.",
            "Metal on metal, then metal on meat.",
            "The alley drinks a little.",
            "No katana speech. Just the cut.",
            "A club's manners, spent in an alley.",
            "The blow has rust and firmware.",
            "Armor is a theory. This is practice.",
            "The rain keeps its face shut.",
            "Steel tells the truth and sits down."
        };

        /// <summary>
        /// Chosen by YourHit when the lowercased skill contains "unarmed" and damage is above 4, in
        /// both ranged and close mode.
        /// </summary>
        static readonly string[] Unarmed = new[]
        {
            "Knuckles, chrome or not.",
            "The meat remembers a worse bar.",
            "A fist with a city in it.",
            "No weapon. Plenty of intent.",
            "Bone on whatever they paid to install.",
            "The HUD does not help at this range.",
            "A street-samurai's least favorite range. Still.",
            "Hands. Older than guns. Still employed.",
            "The jaw files a complaint.",
            "Close enough to smell the stims.",
            "A wrestler's argument, updated.",
            "The body is the tool. The tool is angry."
        };

        /// <summary>
        /// Shared by every YourHit branch for damage of 4 or less, so the weapon kind makes no
        /// difference for light hits.
        /// </summary>
        static readonly string[] Graze = new[]
        {
            "They turn with it. Almost a miss.",
            "Armor takes the boast. Meat takes a rumor.",
            "A kiss of jacket. The chrome beneath declines.",
            "They slip the worst in the standing water.",
            "The round finds dumpster, not runner.",
            "A near-miss dressed as a hit.",
            "They were already leaving that pixel.",
            "Pride louder than the bruise.",
            "Rain steals more than the round does.",
            "A scrape. The doc would yawn.",
            "They duck the neon and most of the lead.",
            "The hit wears them like a rumor."
        };

        /// <summary>
        /// HitIn's pool for incoming damage above 4. Lighter incoming hits draw from Dodge instead.
        /// </summary>
        static readonly string[] Take = new[]
        {
            "The tile comes up to meet you.",
            "You taste copper and ozone.",
            "The jacket is no armor. You knew.",
            "The Barrens puts a hand in your ribs.",
            "You keep your feet. Barely.",
            "The neon goes red at the edges.",
            "Something in you unspools, firmware or not.",
            "The street does not apologize.",
            "You fold around it and stay standing.",
            "LEDs strobe. The pain is honest.",
            "A stack step catches your shoulder.",
            "You do not cry out. The cameras are listening.",
            "Meat spills and tries to crawl home."
        };

        /// <summary>
        /// Serves three callers: Miss, plus HitIn and ShotIn at 4 damage or less. Every line must
        /// therefore read sensibly both as an outright miss and as a light hit on the player.
        /// </summary>
        static readonly string[] Dodge = new[]
        {
            "You turn with it. Almost a miss.",
            "Wet tile and a bad angle. You spend both.",
            "The worst of it spends itself on the jacket.",
            "You were already leaving that space.",
            "A duck under the neon-spill.",
            "You wear it as a rumor, not a wound.",
            "The rain is thicker than the blow.",
            "Heel, hip, gone. A ribbon of hurt.",
            "You give them cloth and keep the meat.",
            "A scrape. You have had worse at Club Neon.",
            "You slip. The hit slips worse.",
            "Pride louder than the body."
        };

        /// <summary>
        /// Returned by Ally, which takes no input, so the lines cannot refer to a specific crew
        /// member or weapon.
        /// </summary>
        static readonly string[] Crew = new[]
        {
            "The hired chrome does what nuyen bought.",
            "A loyal inch of someone else's war.",
            "They strike because the contract said so.",
            "No ballad. A workman's blow.",
            "Your shadow in cheaper ware.",
            "They do not ask whose quarrel.",
            "A second heart, briefly useful.",
            "The Barrens taught them this part.",
            "They hit and glance for the next ping.",
            "Wages, applied.",
            "The crew's art is showing up.",
            "Another pair of hands. The rain does not care whose."
        };

        /// <summary>
        /// Returned by Enemy, which takes no input.
        /// </summary>
        static readonly string[] Foe = new[]
        {
            "They come through the rain as if they paid rent.",
            "No speech. The old language of mags.",
            "They know the alley as well as you.",
            "A runner's manners, briefly forgotten.",
            "The dumpster was theirs a second ago.",
            "They strike like a bounty made flesh.",
            "Chrome, breath, intent.",
            "They have done this for worse fixers.",
            "The blow has a Barrens accent.",
            "They do not bother to read your handle.",
            "Hunger, or pay, or both.",
            "The rain does not take their side. It takes no one's."
        };

        /// <summary>
        /// Returned by Ware.
        /// </summary>
        static readonly string[] Chrome = new[]
        {
            "Ware wakes up angry.",
            "The implant remembers a worse night.",
            "Chrome spends itself like a match.",
            "The street flinches from the unseen motor.",
            "A street-doc's small blasphemy, used in public.",
            "The night leans in.",
            "Something not muscle does the work.",
            "The neon dislikes it.",
            "A reflex backwards.",
            "The gift is not kind. It is useful.",
            "Meat listens to older instructions.",
            "The cameras look away, briefly."
        };

        /// <summary>
        /// Returned by Power. The lines speak of luck and cool, but Power takes no rolls or stats;
        /// whether the blow happened is decided by the caller.
        /// </summary>
        static readonly string[] PowerBlow = new[]
        {
            "Luck and nerve spend themselves in one swing.",
            "You put the whole night on this blow.",
            "Cool holds. The dice notice.",
            "One chance. You take it ugly.",
            "The street gives you a window. You kick it in.",
            "Fortune is a loaded clip you empty now.",
            "You stop playing safe.",
            "A gambler's prayer with a muzzle attached.",
            "The room goes quiet so the hit can land.",
            "You spend the luck you were saving.",
            "Cool writes a check meat has to cash.",
            "This is the one they will remember."
        };

        /// <summary>
        /// ShotIn's pool for incoming gunfire above 4 damage, the ranged counterpart of Take.
        /// </summary>
        static readonly string[] ShotAt = new[]
        {
            "The round writes its name on you.",
            "Muzzle flash. You are the afterimage.",
            "Lead finds the gap the street-doc left.",
            "You hear it after it arrives.",
            "Jacket, then meat, then the HUD stuttering.",
            "A neighbor's window is not the only new hole.",
            "The Barrens autographs you.",
            "Sparks and then the wet heat.",
            "You keep the feet. The magazine does not care.",
            "Chrome or not, the round still bills the meat.",
            "Rain, flash, the bill.",
            "You do not see the shooter. You feel the thesis."
        };

        /// <summary>
        /// Returned by Absent.
        /// </summary>
        static readonly string[] Instinct = new[]
        {
            "Even jacked out, the body keeps a list.",
            "Chrome answers for them.",
            "A reflex older than this stack.",
            "They are not here. The ware is.",
            "The meat remembers the quarrel.",
            "Distance is a rumor. The round is not.",
            "Whatever they are doing, it can wait.",
            "The night delivers their mail.",
            "Instinct in a good jacket.",
            "They left a violence on a hook by the door.",
            "The rain carries the errand.",
            "Absent, not harmless."
        };

        /// <summary>
        /// Grenade's pool for a blast that lands. GrenadeMiss reads FragWhiff instead.
        /// </summary>
        static readonly string[] Frag = new[]
        {
            "The pineapple finds a puddle and a person.",
            "Flash, then the rain arrives late.",
            "A cheap sun in the alley. Then the bill.",
            "Shrapnel writes graffiti on the dumpster and the meat.",
            "The belt spends itself. The street applauds in brass.",
            "Concussion first. The HUD second. The body last.",
            "Someone's window learns physics.",
            "Smoke tastes like a pawnshop fuse.",
            "The blast does not ask whose Barrens this is.",
            "A brief, ugly flower. Then the wet.",
            "Ears ring. Neon keeps talking anyway.",
            "The grenade is honest. The coat is not enough."
        };

        /// <summary>
        /// GrenadeMiss's pool. Some lines still mention the belt being spent, so they read as a
        /// thrown grenade that hit nobody.
        /// </summary>
        static readonly string[] FragWhiff = new[]
        {
            "It kisses a dumpster and stays there.",
            "The throw had rain in it. The blast had a wall.",
            "It cooks a puddle. They are already gone.",
            "A fuse, a bounce, a waste of nuyen.",
            "The alley eats the pineapple and keeps its tenant.",
            "Sparks. Then nothing that matters.",
            "They were never in that pixel.",
            "The grenade files a complaint against gravity.",
            "Smoke for nobody. The street is unimpressed.",
            "It dies under a grate like a rumor.",
            "Close. The kind of close that still costs the belt.",
            "The blast finds architecture. They find their feet."
        };

        /// <summary>
        /// CoolFail's pool. It is paired with BlastStand for CoolHold, and the caller decides which
        /// outcome happened.
        /// </summary>
        static readonly string[] BlastFlinch = new[]
        {
            "Cool fails. The ears are still in the blast.",
            "They eat the flash and miss the next thought.",
            "Streetwise does not cover a pineapple.",
            "The HUD strobes. The swing waits.",
            "They keep the meat. They lose the pulse.",
            "A flinch with a price. Next blow is late.",
            "The rain is louder than their nerve.",
            "They duck the second half of the night.",
            "Pride leaves. The skip stays.",
            "Concussion writes 'wait' on the chrome.",
            "They stand. Standing is not swinging.",
            "The alley collects a heartbeat they meant to spend."
        };

        /// <summary>
        /// CoolHold's pool, the counterpart of BlastFlinch.
        /// </summary>
        static readonly string[] BlastStand = new[]
        {
            "Cool holds. They keep the next swing.",
            "The blast is a rumor they refuse to read.",
            "Ears ringing. Hands still on the work.",
            "Streetwise buys them the pulse.",
            "They spit rain and stay in the argument.",
            "The pineapple does not get a vote.",
            "Nerve, or spite. Same result: they answer.",
            "The HUD clears. The gun does not wait.",
            "They were already inside the distance.",
            "A cheap sun. They do not blink long enough.",
            "The coat is smoking. The intent is not.",
            "Cool like Club Neon at last call."
        };

        /// <summary>
        /// StimHit's pool.
        /// </summary>
        static readonly string[] Stim = new[]
        {
            "The chew hits the blood like a bad rumor.",
            "Nerves light up. The next hit has opinions.",
            "A street-doc's little sin, spent in public.",
            "The stim does not heal. It hurries.",
            "Chrome and chemistry agree for one fight.",
            "Hands stop shaking. The alley does not.",
            "A bitter spark under the tongue.",
            "The HUD paints faster. So do you.",
            "Meat borrows time from a worse morning.",
            "The pulse is louder. The rain is not.",
            "Afterglow with a receipt.",
            "It will hurt later. Later is not this round."
        };

        /// <summary>
        /// KitHeal's pool.
        /// </summary>
        static readonly string[] Patch = new[]
        {
            "Tape, foam, a prayer the doc would bill.",
            "The kit spends itself on the hole the city made.",
            "Biomed is a language. The meat answers some of it.",
            "You sew while the alley waits its turn.",
            "A field patch. Ugly. Employed.",
            "The blood agrees to stay a little longer.",
            "Needles in the rain. The cameras do not care.",
            "You buy a few more swings from the body.",
            "Foam hisses. The HUD counts higher.",
            "Not whole. Less leaky. Enough.",
            "The stim-smell of a butcher who meant well.",
            "You spend the pulse on staying, not hitting."
        };

        /// <summary>
        /// HackHit's pool for a hack that lands. HackMiss reads IceHold.
        /// </summary>
        static readonly string[] Glitch = new[]
        {
            "Their chrome coughs. The next swing is late.",
            "You jack a finger into their firmware.",
            "ICE they did not pay for. It still bites them.",
            "The implant forgets whose side it is on.",
            "A skip in the motor. Evasion drops like a bad ping.",
            "Their HUD writes static. You write the rest.",
            "Ware wakes up confused. Confused does not shoot.",
            "You glitch the gift some street-doc soldered in.",
            "The chrome stutters. Meat waits for instructions.",
            "A virus the size of a grudge.",
            "They still have a gun. The gun has no timing.",
            "The deck does a small, unkind miracle."
        };

        /// <summary>
        /// HackMiss's pool.
        /// </summary>
        static readonly string[] IceHold = new[]
        {
            "Their security holds. Your jack eats rain.",
            "ICE looks at you and does not blink.",
            "The chrome does not know your name. Good for them.",
            "A missed ping. The ware stays loyal.",
            "You scratch the implant. It scratches back.",
            "Firewall like a cheap suit. Still a suit.",
            "The deck coughs. Nothing important dies.",
            "They notice the jack. They do not forgive it.",
            "Static, then their gun, still on time.",
            "Security is a personality. Tonight it is rude.",
            "You reach. The chrome keeps its rent.",
            "A wasted pulse in someone else's firmware."
        };

        /// <summary>
        /// CritHit's pool. The lines mention double tens, but CritHit checks no dice; the critical
        /// roll is decided before it is called.
        /// </summary>
        static readonly string[] Crit = new[]
        {
            "Both dice 10. Armor is a theory.",
            "The street picks a favorite and does not blink.",
            "A one-percent night. The coat does not get a vote.",
            "Chrome, Kevlar, prayer: all late.",
            "The hit finds the seam the tailor lied about.",
            "Double ten. The Barrens applauds in brass.",
            "Whatever they paid to stay closed, opens.",
            "The rain writes it in one line.",
            "No graze. The whole thesis.",
            "Luck, or spite, wearing a natural 10+10.",
            "The armor remembers it is cloth.",
            "A miracle the magazine can afford."
        };

        /// <summary>
        /// MortalOk's pool. It is one of three mortal-check outcomes, with MortalBurn and
        /// MortalDrop, and the caller picks which method to call.
        /// </summary>
        static readonly string[] MortalHold = new[]
        {
            "Mortal check holds. The chrome stays seated.",
            "Meat refuses the invitation to shut down.",
            "The implant screams. It keeps its job.",
            "They should have dropped. They do not.",
            "2d10 and Meat. The night does not collect yet.",
            "Ware smokes and stays loyal anyway.",
            "The body files a continuance.",
            "A near-flatline. Then the next breath.",
            "The street-doc's work holds, barely.",
            "They keep the fight. The crit keeps the scar.",
            "Firmware coughs. Firmware stays.",
            "The meat is uglier. It is still employed."
        };

        /// <summary>
        /// MortalWare's pool, for a mortal check that costs an implant instead of dropping the
        /// character.
        /// </summary>
        static readonly string[] MortalBurn = new[]
        {
            "The ware fries. Something expensive becomes scrap.",
            "Chrome gives up first. Meat keeps the shift.",
            "A burnout. The street-doc will name a price later.",
            "The implant dies so they do not.",
            "Sparks under the skin. One gift less.",
            "Meat limit just got a vacancy.",
            "The crit collects in hardware, not in a grave.",
            "They live. The chrome does not.",
            "A small funeral in the forearm.",
            "The HUD loses a friend.",
            "Whatever they bolted in, unbolts in protest.",
            "Burnout. Crawl is for people with no spare parts."
        };

        /// <summary>
        /// MortalFall's pool, for a mortal check that ends with the character down.
        /// </summary>
        static readonly string[] MortalDrop = new[]
        {
            "No spare chrome. The meat files for crawl.",
            "The check fails. The alley takes the rest of the night.",
            "They drop. Not dead. Done.",
            "Mortal math. The body pays in full.",
            "The rain writes crawl on their jacket.",
            "Nothing left to burn. Only the stack, later.",
            "The fight ends. They do not.",
            "A collapse with a return address.",
            "The Barrens does not keep corpses. It keeps crawlers.",
            "Firmware gone, meat next. The night is spent.",
            "They go down like a rumor that ran out of nuyen.",
            "Crawl home. The cameras already lost interest."
        };

        /// <summary>
        /// Tie wins over order: Init(true, true) and Init(false, true) both draw from Tie. Only
        /// untied calls look at aFirst.
        /// </summary>
        public static string Init(bool aFirst, bool tied) =>
            tied ? One(Tie) : (aFirst ? One(Seize) : One(Late));

        /// <summary>
        /// Picks a pool for the player's own hit. Damage of 4 or less always gives Graze; otherwise
        /// the weapon skill decides. The close flag switches where the weapon comes from and turns
        /// off the firearm branch.
        /// </summary>
        public static string YourHit(Character c, int dmg, bool close = false)
        {
            // The threshold is inclusive: dmg 4 grazes and dmg 5 does not. Zero or negative damage
            // also grazes.
            var graze = dmg <= 4;
            // Ranged mode reads the equipped weapon through null-conditionals, so a null character
            // or null gear gives a null weapon. Close mode asks Combat.StrikeWeapon instead.
            var w = !close ? c?.Gear?.Weapon : Combat.StrikeWeapon(c);
            // Lowercasing makes the substring tests case-insensitive. For example, skill
            // "Firearms" becomes "firearms" and matches "firearm".
            var sk = w == null || string.IsNullOrEmpty(w.Skill) ? "melee combat" : w.Skill.ToLowerInvariant();
            // Worked case: skill Firearms, dmg 7, close false gives Shot. The same call with close
            // true skips this test and falls through to Melee, since "firearms" does not contain
            // "unarmed".
            if (!close && sk.IndexOf("firearm") >= 0)
                return One(graze ? Graze : Shot);
            // Checked in both modes, so an unarmed skill gets Unarmed whether or not close is set.
            if (sk.IndexOf("unarmed") >= 0)
                return One(graze ? Graze : Unarmed);
            return One(graze ? Graze : Melee);
        }

        /// <summary>
        /// Incoming melee hit, using the same 4-damage cut as YourHit: Dodge for light hits, Take
        /// otherwise.
        /// </summary>
        public static string HitIn(int dmg) => One(dmg <= 4 ? Dodge : Take);
        /// <summary>
        /// Ranged version of HitIn. Light hits still draw from Dodge, so a grazing shot and a
        /// grazing blow can produce the same line.
        /// </summary>
        public static string ShotIn(int dmg) => One(dmg <= 4 ? Dodge : ShotAt);
        /// <summary>
        /// This and the following argument-free methods each return a line from a single pool.
        /// Whether the event actually happened is left to the caller.
        /// </summary>
        public static string Ally() => One(Crew);
        public static string Enemy() => One(Foe);
        public static string Ware() => One(Chrome);
        public static string Power() => One(PowerBlow);
        public static string Absent() => One(Instinct);
        /// <summary>
        /// Draws from the same Dodge pool as light incoming hits, not from a dedicated miss pool.
        /// </summary>
        public static string Miss() => One(Dodge);
        public static string Grenade() => One(Frag);
        public static string GrenadeMiss() => One(FragWhiff);
        public static string CoolFail() => One(BlastFlinch);
        public static string CoolHold() => One(BlastStand);
        public static string StimHit() => One(Stim);
        public static string KitHeal() => One(Patch);
        public static string HackHit() => One(Glitch);
        public static string HackMiss() => One(IceHold);
        public static string CritHit() => One(Crit);
        public static string MortalOk() => One(MortalHold);
        public static string MortalWare() => One(MortalBurn);
        public static string MortalFall() => One(MortalDrop);

        /// <summary>
        /// Read only by Skip. Declaring it after the methods is harmless, because static field
        /// initializers finish before One can read any pool.
        /// </summary>
        static readonly string[] SkipBeat = new[]
        {
            "The last blow still has the pulse.",
            "They stand. Standing is not a swing.",
            "Chrome or blast: the next thought is late.",
            "A skipped beat. The rain keeps time anyway.",
            "Hands remember the work. The work waits.",
            "They miss their turn like a missed train.",
            "The alley collects a heartbeat they meant to spend.",
            "Still in the fight. Not in this frame.",
            "A flinch that costs a round.",
            "The HUD is still painting last pulse.",
            "They will answer. Not now.",
            "Skip. The street does not refund it."
        };
        public static string Skip() => One(SkipBeat);

        /// <summary>
        /// Read only by Coat. The lines mention a −2 armor cut, but Coat only returns text; no
        /// armor value is changed here.
        /// </summary>
        static readonly string[] CoatTear = new[]
        {
            "The coat learns a hole. −2 for the rest of this.",
            "Armor takes the hit personally. It will not forget tonight.",
            "Kevlar files a complaint. The rating drops.",
            "A seam opens. The rain finds it.",
            "The duster is less of a theory now.",
            "Once per fight, the coat admits it is cloth.",
            "Plates shift. DR takes a cut.",
            "The tailor did not bill for this.",
            "A tear the street-doc would recognize.",
            "The jacket keeps some of it. Not all.",
            "Armor degrades. The alley does not.",
            "−2. The rest of the night, that seam stays."
        };
        public static string Coat() => One(CoatTear);

        /// <summary>
        /// The single funnel for every pool, so changing how lines are chosen means changing this
        /// method or Dice.Pick. Every pool here has at least four lines, so none is empty.
        /// </summary>
        static string One(string[] pool) => Dice.Pick(pool);
    }
}
