/*
 * Turns battle state into player-facing text. Status type strings become short labels, and an
 * expiry kind plus a remaining count becomes a lifetime phrase. Full and compact tooltips are
 * built from a StatusView by checking special cases in a fixed order, then falling back to a
 * generic line made of label, effect and lifetime. Enemy intents become a one-word action label
 * and an optional detail sentence, and in both a paralysis suppression takes precedence. Every
 * method is static and reads only its arguments.
 */
using CyberHacker.Data;

namespace CyberHacker.Combat
{
    public static class StatusText
    {
        /// <summary>
        /// Both the "Strengthen" and "Strengthened" spellings map to the same label, and any
        /// unlisted type gets the generic "SYSTEM EFFECT".
        /// </summary>
        public static string Name(string type) => type switch
        {
            "Overclocked" => "OVERCLOCKED",
            "Paralyzed" => "PARALYZED",
            "Strengthen" or "Strengthened" => "STRENGTHENED",
            "IgnoreShields" => "BYPASS",
            "Weakened" => "WEAKENED",
            "Vulnerable" => "VULNERABLE",
            "DamageOverTime" => "INFECTION",
            "Blocked" => "PROGRAMS BLOCKED",
            "PatientZero" => "PATIENT ZERO",
            "Isolated" => "ISOLATED",
            "DamageSpread" => "DAMAGE SHARING",
            "Confuse" => "CONFUSED",
            "Taunt" => "TAUNT",
            _ => "SYSTEM EFFECT"
        };

        /// <summary>
        /// The remaining count is read differently for each expiry kind. For example, PlayerTurns
        /// with remaining 3 yields "This and next 2 player turn(s)". The default arm treats 999 or
        /// more as lasting the whole battle and hands smaller counts to Boundary.
        /// </summary>
        public static string Lifetime(BattleEffectExpiry expiry, int remaining, BattlePhase phase)
        {
            // EnemyTurnEnd reads as lasting through the next enemy phase when more than one tick
            // remains or when it is shown during the player turn. PlayerTurns with one remaining
            // reads "Next player turn" only during the enemy turn, and "This player turn"
            // otherwise.
            return expiry switch
            {
                BattleEffectExpiry.UntilConsumed =>
                    "Until next direct damaging Program execution",
                BattleEffectExpiry.SkipNextPlayerTurn => "Skips next player turn",
                BattleEffectExpiry.NextAttackEnd => "Next attack only",
                BattleEffectExpiry.PlayerTurnEnd => "This player turn",
                BattleEffectExpiry.EnemyTurnEnd =>
                    remaining > 1 || phase == BattlePhase.PlayerTurn
                        ? "Through the next enemy phase"
                        : "Until the end of this enemy phase",
                BattleEffectExpiry.TargetActionEnd => "Through target's next action",
                BattleEffectExpiry.CompletedActionEnd => "Until target completes its next action",
                BattleEffectExpiry.PlayerTurns when remaining == 1 => phase == BattlePhase.EnemyTurn
                    ? "Next player turn"
                    : "This player turn",
                BattleEffectExpiry.PlayerTurns => $"This and next {remaining - 1} player turn(s)",
                _ => remaining >= 999 ? "This battle" : Boundary(remaining, phase)
            };
        }

        /// <summary>
        /// Counts alternating turn boundaries from the current phase. An odd remaining lands on the
        /// opposite side, an even one on the same side, and n halves the count rounding up. For
        /// example, remaining 3 during the player turn gives player=false and n=2, so "Until second
        /// upcoming enemy turn". Remaining 1 during the enemy turn gives "Until next player turn".
        /// </summary>
        private static string Boundary(int remaining, BattlePhase phase)
        {
            bool player = (phase != BattlePhase.PlayerTurn) == (remaining % 2 == 1);
            int n = (remaining + 1) / 2;
            string ordinal = n <= 1 ? "next" : n == 2 ? "second upcoming" : $"{n}th upcoming";
            return $"Until {ordinal} {(player ? "player" : "enemy")} turn";
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins. Player-side and enemy-side variants
        /// of Weakened, Vulnerable, Paralyzed and Strengthen are told apart by whether EnemyId is
        /// set, before the generic path is reached.
        /// </summary>
        public static string Describe(StatusView status, BattlePhase phase)
        {
            if (status.Type == "Overclocked")
            {
                return "OVERCLOCKED\n" +
                    "NEXT PROGRAM DAMAGE x2\n" +
                    "Armed until the next direct damaging Program execution. Only one may be armed. Delayed damage and Loot are unaffected.";
            }

            // An enemy Strengthen on its last tick with the default expiry, viewed during the
            // player turn, gets a dedicated ending notice instead of the generic lifetime line.
            if (status.Type is "Strengthen" or "Strengthened" && status.EnemyId != null &&
                status.Expiry == default(BattleEffectExpiry) && status.Turns <= 1 &&
                phase == BattlePhase.PlayerTurn)
            {
                return "STRENGTHENED — ENDING\nExpires before the next enemy action; NEXT ACTION already excludes this bonus.";
            }

            if (status.Type == "Weakened" && status.EnemyId == null)
            {
                return "WEAKENED\n" +
                       "PROGRAM DAMAGE x0.5\n" +
                       (status.PendingPlayerTurn ? "Next player turn" : "This player turn") +
                       ". Expires at turn end. Loot damage unaffected; reapplication does not stack or extend.";
            }

            if (status.Type == "Isolated")
            {
                return $"ISOLATED / {status.Turns} enemy turns remaining\n" +
                    "Outside combat interaction. Local state and timers freeze until return. Still alive.";
            }

            if (status.Type == "PatientZero")
            {
                return $"PATIENT ZERO\n{status.Damage} DAMAGE / ENEMY TURN\nSPREADS";
            }

            if (status.Type == "Vulnerable" && status.EnemyId == null)
            {
                return "VULNERABLE\nNext actual enemy Attack deals ×2 damage.\nReapplication does not stack.";
            }

            // For enemy-side Vulnerable, a missing turn count is shown as one remaining.
            if (status.Type == "Vulnerable")
            {
                return "VULNERABLE\nx2 applicable Program damage / Infection; no stacking or refresh.\n" +
                       Lifetime(status.Expiry, status.Turns ?? 1, phase);
            }

            // Matches an enemy paralysis with the default expiry whose count reads 2 during the
            // player turn or 1 during the enemy turn. The text presents both cases as skipping the
            // next action.
            if (status.Type == "Paralyzed" && status.EnemyId != null && status.Expiry == default(BattleEffectExpiry) &&
                ((phase == BattlePhase.PlayerTurn && status.Turns == 2) ||
                 (phase == BattlePhase.EnemyTurn && status.Turns == 1)))
            {
                return "PARALYZED • Skips next action";
            }

            if (status.Type == "DamageOverTime")
            {
                return $"{StatusText.Name(status.Type)} • {status.Damage} damage at enemy turn start • {status.Turns} applications left";
            }

            // A null turn count marks a rule with no countdown, so only the label and rule text
            // are shown. Past this branch Turns is known to be non-null, which makes the Value
            // read below valid.
            if (status.Turns == null)
            {
                string global = status.Type switch
                {
                    "DamageSpread" => " • Single/random Program output is shared across living enemies. Active global rule.",
                    "Confuse" => " • Random costs: 0–3 Power this turn (except ALL).",
                    _ => " • Active"
                };
                return StatusText.Name(status.Type) + global;
            }

            // Paralyzed adds text here only for enemies. Any other unlisted type adds nothing, and
            // the label stands alone above the lifetime.
            string effect = status.Type switch
            {
                "Strengthen" or "Strengthened" => "×2 outgoing hit damage",
                "Weakened" => "½ damage (outgoing hits, rounded down)",
                "Vulnerable" => "×2 incoming",
                "Paralyzed" when status.EnemyId != null => "Skips actions",
                "IgnoreShields" => "Hit damage bypasses Firewall",
                "Blocked" => "No non-attack actions",
                "Taunt" => "Single-target Programs must target a living taunter",
                _ => ""
            };
            return StatusText.Name(status.Type) + (effect.Length > 0 ? " " + effect : "") + "\n" +
                   StatusText.Lifetime(status.Expiry, status.Turns.Value, phase);
        }

        /// <summary>
        /// Builds a short form of Describe that shares the label and lifetime helpers but handles
        /// far fewer special cases.
        /// </summary>
        public static string Compact(StatusView status, BattlePhase phase)
        {
            if (status.Type == "Overclocked")
            {
                return "OVERCLOCKED\nNEXT PROGRAM DAMAGE x2";
            }

            if (status.Type == "Weakened" && status.EnemyId == null)
            {
                return "WEAKENED\nPROGRAM DAMAGE x0.5";
            }

            if (status.Type == "Taunt")
            {
                return "TAUNT";
            }

            if (status.Type == "DamageOverTime")
            {
                return $"INFECTION\n{status.Damage} DMG ×{status.Turns}";
            }

            string effect = status.Type switch
            {
                "Strengthen" or "Strengthened" => " ×2 OUT",
                "Weakened" => " ½ OUT",
                "Vulnerable" => " ×2 IN",
                "Paralyzed" => " SKIP",
                _ => ""
            };
            // Without a count, the lifetime defaults to the next player turn. Trim removes the
            // leading space when effect is empty, so a Blocked status with PlayerTurnEnd yields
            // "PROGRAMS BLOCKED" with "This player turn" on the second line.
            string life = status.Turns == null
                ? "Until next player turn"
                : Lifetime(status.Expiry, status.Turns.Value, phase);
            return StatusText.Name(status.Type) + "\n" + (effect + " " + life).Trim();
        }

        /// <summary>
        /// A paralysis suppression overrides everything, and a concrete action wins over an effect.
        /// An action outside the four handled kinds falls through to the effect check before
        /// defaulting to NOTHING.
        /// </summary>
        public static string Intent(EnemyIntent intent)
        {
            if (intent.SuppressedByParalysis)
            {
                return "NOTHING";
            }

            if (intent.Action is { } action)
            {
                switch (action)
                {
                    case AdversaryActionType.Attack:
                        return $"ATTACK {intent.Amount}";
                    case AdversaryActionType.Shield:
                        return $"FIREWALL {intent.Amount}";
                    case AdversaryActionType.Heal:
                        return $"HEAL {intent.Amount}";
                    case AdversaryActionType.Processing:
                        return "PROCESSING";
                }
            }

            // A spawn without a name is labelled PROCESS, and any name is upper-cased with the
            // invariant culture.
            if (intent.Effect is { } effect)
            {
                return effect switch
                {
                    ActionEffectType.Spawn => "SPAWN " + (intent.SpawnName ?? "PROCESS").ToUpperInvariant(),
                    ActionEffectType.Strengthen or ActionEffectType.StrengthenOthers => "STRENGTHEN",
                    ActionEffectType.Paralyse => "PARALYZE",
                    ActionEffectType.DamageBoost => "BOOST",
                    ActionEffectType.DamageSpread => "SHARE DAMAGE",
                    ActionEffectType.Confuse => "CONFUSE",
                    ActionEffectType.Weaken => "WEAKEN",
                    ActionEffectType.Vulnerable => "VULNERABLE",
                    ActionEffectType.Corrupt => "INJECT CORRUPT DATA",
                    ActionEffectType.Taunt => "TAUNT",
                    _ => "NOTHING"
                };
            }

            return "NOTHING";
        }

        /// <summary>
        /// A note on the intent overrides all generated text, followed by the paralysis message.
        /// Attack, Shield and Processing return an empty detail and leave the Intent label to stand
        /// alone. Strengthen mentions only the next attack when UntilNextAttack is set.
        /// </summary>
        public static string IntentDetails(EnemyIntent intent)
        {
            return intent.Note ?? (intent.SuppressedByParalysis
                ? "Paralyzed: skips the next scheduled action."
                : intent.Action switch
                {
                    AdversaryActionType.Heal => "Repairs all living, non-isolated hostiles.",
                    AdversaryActionType.Attack => "",
                    AdversaryActionType.Shield => "",
                    AdversaryActionType.Processing => "",
                    _ when intent.Effect is { } effect => effect switch
                    {
                        ActionEffectType.Spawn => "",
                        ActionEffectType.Strengthen when intent.UntilNextAttack => "Strengthen next attack",
                        ActionEffectType.Strengthen => "Strengthen attacks",
                        ActionEffectType.StrengthenOthers => "Strengthen all enemies for the next enemy phase",
                        ActionEffectType.Paralyse => "Skip your next turn",
                        ActionEffectType.DamageBoost => "Boost attacks",
                        ActionEffectType.DamageSpread => "Share incoming damage",
                        ActionEffectType.Confuse => "Randomize your Power costs",
                        ActionEffectType.Weaken => "Halve Program damage next player turn",
                        ActionEffectType.Vulnerable => "Double damage you receive",
                        ActionEffectType.Corrupt => "Destination: Trash.",
                        ActionEffectType.Taunt => "Single-target Programs must target a living, non-isolated taunter.",
                        _ => ""
                    },
                    _ => ""
                });
        }
    }
}
