/*
 * Supplies one-line combat narration. Each public method picks a pool of fixed lines from what it
 * is told about the moment, then returns one line drawn from that pool through Dice.Pick. The
 * opening call chooses among three pools by who moved first or whether it was a tie. The four
 * damage calls split on a threshold of 4: light hits go to a glancing pool, and heavier ones go to
 * a pool for the weapon and the direction of the blow. The other calls each map to one pool. The
 * class keeps no state besides the pool fields, which are only read, so calls can come in any
 * order.
 */
namespace MedievalQuest;

public static class CombatFlavor
{
    /// <summary>
    /// Lines for the side that took the first step; Init uses them when aFirst is true and there
    /// was no tie.
    /// </summary>
    static readonly string[] Seize=new[]{
        "Mud gives one of you the first step.",
        "Iron rings. Someone was already moving.",
        "The sand remembers who arrived angry.",
        "A half-pace. The hall would call it luck.",
        "Banners hang still. The bodies do not.",
        "Breath, then the first committed foot.",
        "The Lord is not here. The beat still starts.",
        "Mail whispers. One set first.",
        "The dirt chooses a favorite.",
        "A hawk's moment. Then the work.",
        "Steel clears a throat.",
        "The distance dies first on one side.",
        "No horn. Just the lunge."
    };
    /// <summary>
    /// Lines for losing the first step, worded toward the one who was slow; used when aFirst is
    /// false and tied is false.
    /// </summary>
    static readonly string[] Late=new[]{
        "Feet still finding the mud.",
        "The other shield is already up.",
        "A half-breath behind. Costly.",
        "The sand was theirs a heartbeat ago.",
        "Hands still on the belt.",
        "The first motion is not yours.",
        "Mail delayed the thought.",
        "They had the sun. Or the lamp. Or the spite.",
        "You gather. They have gathered.",
        "The hall would boo. There is no hall.",
        "Late by a farmer's inch.",
        "The beat is spent when you arrive."
    };
    /// <summary>
    /// Tie lines, which Init reads ahead of the other two pools whenever tied is true.
    /// </summary>
    static readonly string[] Tie=new[]{
        "Two oaths, one yard. The dirt flips a coin.",
        "Neither yields. Fate is a cheap squire.",
        "Equal measure. Then someone cheats first.",
        "The sand cannot tell you apart. It picks anyway."
    };
    /// <summary>
    /// tied is tested first, so Init(false, true) and Init(true, true) both return a Tie line;
    /// aFirst only matters when tied is false, and Init(false, false) gives a Late line.
    /// </summary>
    public static string Init(bool aFirst,bool tied)
    => tied?One(Tie):aFirst?One(Seize):One(Late);

    /// <summary>
    /// Outgoing melee hits above the graze threshold; Melee(5) reads here.
    /// </summary>
    static readonly string[] Steel=new[]{
        "Mail sings a short, ugly note.",
        "The edge finds a gap the smith allowed.",
        "Mud spatters like applause.",
        "A farmer's cut with a knight's intent.",
        "Iron on iron, then iron on meat.",
        "The sand drinks a little.",
        "No poetry. The blade does not read.",
        "A banner somewhere would be ashamed.",
        "The blow has rust and purpose.",
        "Shields are a theory. This is practice.",
        "The hall's manners stay in the hall.",
        "Steel tells the truth and sits down.",
        "A ringing that does not echo long."
    };
    /// <summary>
    /// Outgoing bow hits of 5 or more; Bow(7) reads here, while Bow(4) goes to Graze.
    /// </summary>
    static readonly string[] Arrow=new[]{
        "The shaft is a rumor until it arrives.",
        "Fletching kisses the air. The rest is work.",
        "A bowstring's brief opinion.",
        "Distance was a comfort. It ends.",
        "The arrow does not know whose side the mud is on.",
        "A farmer's gift, well aimed.",
        "The sky is briefly honest.",
        "No time to name the tree it came from.",
        "The nock spoke. The body answers.",
        "Wind, then the point.",
        "Archery is patience spent all at once.",
        "The shaft finds the gap mail bragged about."
    };
    /// <summary>
    /// Glancing outcomes for hits the player's side deals, shared by Melee and Bow, so a weak cut
    /// and a weak arrow draw from the same lines; the lines speak of the target as they.
    /// </summary>
    static readonly string[] Graze=new[]{
        "They turn with it. Almost a miss.",
        "Mail takes the boast. Flesh takes a rumor.",
        "A kiss of iron. The meat declines.",
        "They slip the worst in the mud.",
        "The blow finds shield-edge, not the man.",
        "A near thing dressed as a hit.",
        "They were already leaving that yard.",
        "Pride louder than the bruise.",
        "The sand steals more than the steel.",
        "A scrape. The chirurgeon would yawn.",
        "They duck. Most of it spends on air.",
        "The hit wears them like a boast, not a wound."
    };
    /// <summary>
    /// Heavy incoming melee, reached from HitIn at 5 damage or more; the lines are in the second
    /// person.
    /// </summary>
    static readonly string[] Take=new[]{
        "The dirt comes up to meet you.",
        "Mail is a conversation. This ends it.",
        "You taste iron that is not yours.",
        "The sand is in your teeth.",
        "You keep the feet. Barely.",
        "Something in the ribs files a complaint.",
        "The blow has no title and needs none.",
        "You fold around it and stay in the work.",
        "The hall is far. The pain is not.",
        "A grunt. The Lord is not listening.",
        "Shield, then you. The order is wrong.",
        "You do not call for the temple. Not yet.",
        "Mud and blood make the same color."
    };
    /// <summary>
    /// Light incoming hits at 4 or less, shared by HitIn and ArrowIn; this is the incoming
    /// counterpart of Graze.
    /// </summary>
    static readonly string[] Dodge=new[]{
        "You turn with it. Almost a miss.",
        "Mud and a bad angle. You spend both.",
        "Mail takes the boast. You keep the meat.",
        "You were already leaving that yard.",
        "A duck the drill-sergeant would allow.",
        "You wear it as a rumor.",
        "The worst spends itself on the shield-rim.",
        "Heel, hip, gone. A ribbon of hurt.",
        "You give them cloth and keep the breath.",
        "A scrape. You have had worse on the road.",
        "You slip. The hit slips worse.",
        "Pride louder than the bruise."
    };
    /// <summary>
    /// Spell lines; this pool backs only Spell and is never split by damage.
    /// </summary>
    static readonly string[] Cast=new[]{
        "The word is older than the mud.",
        "A scholar's spite, briefly useful.",
        "The air takes a shape it should not.",
        "No incense. The work still happens.",
        "A prayer the temple would fine.",
        "The name of a thing, spent like coin.",
        "Light that does not come from the sun.",
        "The sand flinches. Sensible sand.",
        "Magick does not care whose banner.",
        "A syllable with teeth.",
        "The tongue does what the sword cannot.",
        "The world is briefly someone else's."
    };
    /// <summary>
    /// Technique lines, read only by Technique.
    /// </summary>
    static readonly string[] Form=new[]{
        "A form from a hall that no longer stands.",
        "The body remembers a better teacher.",
        "No flourish. The stance is the flourish.",
        "A counted breath, then the committed hand.",
        "The drill is still in the muscle.",
        "Honor is a word. This is a shape.",
        "The feet know. The mind catches up.",
        "A schoolyard of one, well attended.",
        "The technique does not ask permission.",
        "Old advice, applied in mud.",
        "The form has no audience and does not need one.",
        "Steel follows the idea, late."
    };
    /// <summary>
    /// Lines for a hired companion's blow, read only by Ally.
    /// </summary>
    static readonly string[] Retainer=new[]{
        "The hired arm does what coin bought.",
        "A loyal inch of someone else's war.",
        "They strike because the purse said so.",
        "No ballad. A workman's blow.",
        "Your shadow in cheaper mail.",
        "They do not ask whose quarrel.",
        "A second heart, briefly useful.",
        "The road taught them this part.",
        "They hit and glance for the next order.",
        "Wages, applied.",
        "The retainer's art is showing up.",
        "Another pair of hands. The mud does not care whose."
    };
    /// <summary>
    /// Lines for an opponent's attack, read only by Enemy.
    /// </summary>
    static readonly string[] Foe=new[]{
        "They come on as if the yard were rented.",
        "No speech. The old language of edges.",
        "They know mud as well as you.",
        "A soldier's manners, briefly forgotten.",
        "The distance was theirs a second ago.",
        "They strike like a writ made flesh.",
        "Iron, breath, intent.",
        "They have done this for worse lords.",
        "The blow has no court and needs none.",
        "They do not bother with your name.",
        "Hunger, or pay, or both.",
        "The sand does not take their side. It takes no one's."
    };
    /// <summary>
    /// Potion lines, read only by Drink.
    /// </summary>
    static readonly string[] Potion=new[]{
        "The vial tastes of a temple's worse days.",
        "Bitter. The body files it under later.",
        "A chirurgeon's rumor, swallowed.",
        "The cork is more honest than the label.",
        "Warmth that does not come from a fire.",
        "Drunk like a guilty thing.",
        "The sand watches. The sand has seen this.",
        "A cheap miracle, still a miracle.",
        "The mouth pays. The ribs collect.",
        "Nyrdriyth would invoice. The road does not.",
        "Glass, throat, a second chance.",
        "Not wine. Drunk like wine anyway."
    };
    /// <summary>
    /// Heavy incoming arrows, reached from ArrowIn at 5 damage or more.
    /// </summary>
    static readonly string[] ShotAt=new[]{
        "The shaft is a rumor until it is you.",
        "Fletching was patience. You are the spend.",
        "You hear the string after the point.",
        "Mail bragged. The arrow files a correction.",
        "The sky is briefly honest, and unkind.",
        "Distance was a comfort. It ends in you.",
        "A farmer's gift, well aimed.",
        "You keep the feet. The nock does not care.",
        "The arrow does not know whose mud this is.",
        "Wind, then you.",
        "A neighbor's tree is not the only new hole.",
        "You do not see the archer. You feel the thesis."
    };

    /// <summary>
    /// Every public method goes through here; how a line is chosen within the pool is left to
    /// Dice.Pick.
    /// </summary>
    static string One(string[] pool)=>Dice.Pick(pool);

    /// <summary>
    /// The split is dmg&lt;=4: a 4 gives a Graze line and a 5 a Steel line, and zero or negative
    /// damage also counts as a graze.
    /// </summary>
    public static string Melee(int dmg)=>dmg<=4?One(Graze):One(Steel);
    public static string Bow(int dmg)=>dmg<=4?One(Graze):One(Arrow);
    /// <summary>
    /// The same threshold applies to damage taken: HitIn(3) draws from Dodge and HitIn(9) from
    /// Take.
    /// </summary>
    public static string HitIn(int dmg)=>dmg<=4?One(Dodge):One(Take);
    public static string ArrowIn(int dmg)=>dmg<=4?One(Dodge):One(ShotAt);

    /// <summary>
    /// These take no damage value, so each of these five draws from its one fixed pool.
    /// </summary>
    public static string Spell()=>One(Cast);
    public static string Technique()=>One(Form);
    public static string Ally()=>One(Retainer);
    public static string Enemy()=>One(Foe);
    public static string Drink()=>One(Potion);
}
