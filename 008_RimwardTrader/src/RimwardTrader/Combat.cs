/*
 * Resolves fights between captains and rates planet defences. Power scores a captain from
 * fighters, a quarter of shields, eight per hull rank and a Dice.D(10) roll. Duel gives each side
 * one more roll and lets the higher total win, with the attacker winning ties. ApplyLoss then
 * strips fighters and shields from both captains and writes each loss into the same StringBuilder
 * that becomes the result text.
 */
namespace RimwardTrader;

public static class Combat
{
    public static int Power(Captain? c)
    {
        if (c is null) return 0;
        int rankBonus = Catalogs.Rank(c.HullClass);
        return c.Fighters + c.Shields / 4 + rankBonus * 8 + Dice.D(10);
    }

    public static ActionResult Duel(Captain atk, Captain def)
    {
        var sb = new System.Text.StringBuilder();
        // Each side gets a second Dice.D(10) on top of the one already inside Power.
        int p1 = Power(atk) + Dice.D(10);
        int p2 = Power(def) + Dice.D(10);
        sb.AppendLine($"{atk.Name} {p1} vs {def.Name} {p2}.");
        if (p1 >= p2)
        {
            // The loser loses 0.55 plus up to 0.30 times a roll of its force, and the winner 0.12
            // plus up to 0.15.
            ApplyLoss(def, 0.55 + Dice.NextDouble() * 0.30, sb);
            ApplyLoss(atk, 0.12 + Dice.NextDouble() * 0.15, sb);
            sb.AppendLine($"{atk.Name} holds the lane.");
            return ActionResult.Win("Victory", sb.ToString());
        }
        ApplyLoss(atk, 0.55 + Dice.NextDouble() * 0.30, sb);
        ApplyLoss(def, 0.12 + Dice.NextDouble() * 0.15, sb);
        sb.AppendLine($"{atk.Name} is broken.");
        return new ActionResult { Ok = false, Title = "Defeat", Text = sb.ToString() };
    }

    public static void ApplyLoss(Captain? c, double frac, System.Text.StringBuilder sb)
    {
        if (c is null) return;
        // Shields fall at 0.6 of the fighter rate; e.g. 40 fighters, 100 shields, frac 0.5 gives
        // dF 20 and dS 30.
        int dF = Math.Max(0, (int)Math.Round(c.Fighters * frac));
        int dS = Math.Max(0, (int)Math.Round(c.Shields * frac * 0.6));
        c.Fighters = Math.Max(0, c.Fighters - dF);
        c.Shields = Math.Max(0, c.Shields - dS);
        if (dF > 0 || dS > 0) sb.AppendLine($"{c.Name} loses {dF} fighters, {dS} shields.");
    }

    /// <summary>
    /// Each citadel level counts as 25 guns, plus one gun per 40 colonists by integer division.
    /// </summary>
    public static int PlanetGuns(Planet p) => p is null ? 0 : p.Guns + p.Citadel * 25 + p.Colonists / 40;
}
