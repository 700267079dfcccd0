/*
 * Holds the whole help manual as a static, ordered list of thirteen HelpTopic records and looks
 * topics up by id. The three Getting Started topics and the Hostile Database write their sections
 * inline. The other nine pass their own id to TopicSections, which returns a fresh section array
 * from a switch. S and B are shorthands that fill only paragraphs or only bullets. HelpArticle
 * reads the result: a topic with zero sections counts as unavailable, and each optional section
 * field adds one extra block when set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.UI.Help;

/// <summary>The visual, player-facing Help manual. Program content is generated from the authored definitions by <see cref="HelpReference"/>.</summary>
public static class HelpContent
{
    /// <summary>
    /// Built once, when the type is first used. Each TopicSections call runs inside this initializer, so an id
    /// with no matching arm there throws during type initialization. After that, every access to
    /// HelpContent fails with TypeInitializationException instead of affecting one topic. Ids must
    /// be unique because Find uses Single. The HelpSection arguments are positional. Heading comes
    /// first, then paragraphs, then bullets; the later slots hold strings or null. Reordering
    /// HelpSection's parameters would shift these strings into the wrong slots without a compile
    /// error. Every figure in these topics is literal text; nothing here reads it from game data.
    /// Several rules are repeated across topics: Alert locked at 0–9 and exposed at 10, the 11-node
    /// Subnet (8 + 1 + 1 + 1), the starter counts, and Jack Out's outcomes. Changing a rule means
    /// editing every copy. HelpReference.Build replaces all sections of the topic it receives, so
    /// authored sections there do not survive that call.
    /// </summary>
    public static readonly IReadOnlyList<HelpTopic> Topics =
    [
        new(
            "your_run",
            "GETTING STARTED",
            "Your Run",
            "One intrusion. Five sequential Subnets.",
            [
                new(
                    "01 / Establish a connection",
                    [
                        "A Run is one attempt through five sequential Subnets. NEW RUN begins in Subnet 01."
                    ],
                    [
                        "Integrity / Max Integrity: 30/30",
                        "Credits: 0 • Alert: 0",
                        "An 11-copy starter Program collection and two Minor Repair Kits."
                    ],
                    Flow: ["01", "02", "03", "04", "05"]),
                new(
                    "02 / Breach the Mainframe",
                    [
                        "Each Subnet has a Mainframe that gates progression. Complete its entire encounter, then resolve the reward to advance.",
                        "Subnets are visited in order. Previous Subnets cannot be revisited."
                    ]),
                new(
                    "03 / Carry your system forward",
                    [
                        "Between nonfinal Subnets, your build travels with you."
                    ],
                    [
                        "Keep Credits, owned Programs and unconsumed Loot.",
                        "Permanent Max Integrity effects persist.",
                        "Integrity restores to your current Max Integrity.",
                        "Alert resets to 0. The next Subnet has a fresh network and fresh services."
                    ],
                    "The full Integrity restore happens between nonfinal Subnets, not after an ordinary server fight."),
                new(
                    "04 / End of the Run",
                    [
                        "Integrity 0 means FLATLINED. The Run ends.",
                        "Complete the fifth Subnet and resolve its Mainframe reward to reach Run Complete."
                    ],
                    null,
                    null,
                    null,
                    "res://Assets/Images/Help/illustration_panel.png")
            ]),

        new(
            "choosing_server",
            "GETTING STARTED",
            "Choosing a Server",
            "Inspect the target. Spend your Alert carefully.",
            [
                new(
                    "01 / Read the network",
                    [
                        "Each Subnet contains 11 nodes: 8 Combat servers, 1 Store, 1 Code Smith and 1 Mainframe.",
                        "Choose any available target freely. Connection lines impose no route prerequisites.",
                        "Select a node to inspect it, then HACK SERVER to connect. Server identity and environment describe the world; they do not modify combat or rewards."
                    ]),
                new(
                    "02 / Difficulty and Alert",
                    [
                        "Alert starts at 0 and caps at 10. Each successful non-Mainframe breach adds Alert according to difficulty, including the first breach of a service."
                    ],
                    [
                        "Easy: +1 Alert",
                        "Normal: +2 Alert",
                        "Hard: +3 Alert",
                        "Very Hard: +4 Alert"
                    ]),
                new(
                    "03 / The Mainframe threshold",
                    [
                        "At Alert 0–9, the Mainframe is locked.",
                        "At Alert 10, the Mainframe is exposed. Unhacked ordinary targets, including unhacked Store and Code Smith nodes, lock. Already-Controlled services remain usable."
                    ],
                    Callout: "Choose which services to breach before Alert reaches 10."),
                new(
                    "04 / Controlled targets and hidden rewards",
                    [
                        "Controlled ordinary Combat servers cannot be fought again. Controlled Store and Code Smith services can be revisited.",
                        "Before a breach, optional rewards remain Classified Data. This is a hidden-reward placeholder, not a resource.",
                        "Jack Out leaves the target unhacked and reattackable while it remains eligible."
                    ])
            ]),

        new(
            "first_combat",
            "GETTING STARTED",
            "Your First Combat",
            "Read the Intent. Execute Programs. End your turn.",
            [
                new(
                    "01 / Your system",
                    [],
                    [
                        "Integrity — persistent health. At 0, your Run ends.",
                        "Firewall — absorbs ordinary incoming Attack damage before Integrity. It resets to your starting Firewall at each player-turn start.",
                        "Power — spent on Programs; refreshes to Max Power at each player-turn start."
                    ]),
                new(
                    "02 / Programs in Memory",
                    [
                        "Normal draw count is not a hard RAM occupancy cap. Extra draws can load more Programs into RAM."
                    ],
                    [
                        "RAM — currently loaded, playable Programs.",
                        "Deck — undrawn copies of your owned Programs.",
                        "Trash — executed and previous-turn Programs waiting to recycle."
                    ]),
                new(
                    "03 / A normal playable turn",
                    [
                        "This is the basic turn flow; ongoing effects can affect what happens. Read enemy Intent previews and ongoing status indicators before acting."
                    ],
                    [
                        "1. Your player turn begins.",
                        "2. Firewall resets to your starting Firewall.",
                        "3. Power refreshes to Max Power.",
                        "4. Previous RAM moves to Trash; the normal number of Programs is drawn into RAM.",
                        "5. Execute affordable Programs and use available Loot.",
                        "6. Press END TURN.",
                        "7. Enemy intents resolve.",
                        "8. The next player turn begins, if combat continues."
                    ],
                    Flow: ["PLAYER", "EXECUTE", "END TURN", "ENEMIES", "REPEAT"]),
                new(
                    "04 / Execute and recycle",
                    [
                        "Select a Program in RAM and a target where required, then EXECUTE PROGRAM. Execution spends Power and moves that exact copy to Trash before applying its effects.",
                        "Drawing from an empty Deck shuffles Trash back into Deck.",
                        "Victory requires no living adversaries after cleanup."
                    ],
                    Callout: "END TURN does not immediately discard unplayed RAM. Those Programs move to Trash at the next player-turn start."),
                new(
                    "05 / Jack Out",
                    [
                        "On a normal playable player turn, JACK OUT exits immediately."
                    ],
                    [
                        "No breach reward and no Alert increase.",
                        "Current damage remains. Consumed Loot remains consumed.",
                        "The target stays unhacked and can be attacked again while eligible."
                    ])
            ]),

        new(
            "programs_in_memory",
            "COMBAT",
            "Programs in Memory",
            "Load. Execute. Recycle.",
            HelpContent.TopicSections("programs_in_memory")),

        new(
            "hostile_systems",
            "COMBAT",
            "Reading Hostile Systems",
            "Read the projection before you act.",
            HelpContent.TopicSections("hostile_systems")),

        new(
            "rewards_loot",
            "COMBAT",
            "Rewards & Loot",
            "Review the gains and the tradeoffs.",
            HelpContent.TopicSections("rewards_loot")),

        new(
            "services_loadout",
            "YOUR SYSTEM",
            "Services & Loadout",
            "Maintain your system between breaches.",
            HelpContent.TopicSections("services_loadout")),

        new(
            "recovery_escape",
            "YOUR SYSTEM",
            "Recovery, Jack Out & Saving",
            "Know what survives the connection.",
            HelpContent.TopicSections("recovery_escape")),

        new(
            "combat_rules",
            "REFERENCE",
            "Combat Rules",
            "Timing, damage and status reference.",
            HelpContent.TopicSections("combat_rules")),

        new(
            "programs_loot_reference",
            "REFERENCE",
            "Programs & Loot",
            "Program catalog and this Run’s discoveries.",
            HelpContent.TopicSections("programs_loot_reference")),

        new(
            "economy",
            "REFERENCE",
            "Economy",
            "Plan your Credits.",
            HelpContent.TopicSections("economy")),

        new(
            "hostile_database",
            "REFERENCE",
            "Hostile Database",
            "Identified signatures / Across Runs",
            [
                new(
                    "HOSTILES IDENTIFIED",
                    ["Hostiles encountered across your Runs."])
            ]),

        new(
            "glossary",
            "REFERENCE",
            "Glossary",
            "System terminology.",
            HelpContent.TopicSections("glossary"))
    ];

    /// <summary>
    /// An id that is not in Topics throws instead of returning null, so callers must pass an exact,
    /// case-sensitive id from the list. The first call also runs the static initializer that builds
    /// every topic.
    /// </summary>
    public static HelpTopic Find(string id) => Topics.Single(t => t.Id == id);

    /// <summary>
    /// The params array becomes Paragraphs, and Bullets stays null so the article renders no bullet
    /// list. For example, S("h", "a", "b") yields Paragraphs ["a", "b"] and no bullets.
    /// </summary>
    private static HelpSection S(string heading, params string[] paragraphs) => new(heading, paragraphs);
    /// <summary>
    /// Paragraphs is an empty array, not null, because HelpArticle loops over Paragraphs without a
    /// null check. For example, B("h", "x", "y") yields Paragraphs [] and Bullets ["x", "y"], and
    /// each bullet is drawn with a "•  " prefix.
    /// </summary>
    private static HelpSection B(string heading, params string[] bullets) => new(heading, [], bullets);

    /// <summary>
    /// Each arm's id must match the Id of the topic that calls it: the topic passes its own id as a
    /// separate literal, and nothing checks that the two agree. Every call returns new arrays. Some
    /// text holds worked figures that must stay consistent when edited. In combat_rules, (8 + 1) ×
    /// 2 × 2 = 36, and a 9-damage Attack halved once with rounding down becomes 4. The
    /// programs_loot_reference arm returns a single heading section, which is enough to make
    /// Available true.
    /// </summary>
    private static HelpSection[] TopicSections(string id) => id switch
    {
        "programs_in_memory" =>
        [
            S("01 / Every copy counts", "Every owned Program copy participates in your Deck. Duplicates are real copies, each available to draw and execute. There is no separate selected deck or equipment configuration."),
            B("02 / Memory cycle",
                "Deck — undrawn Programs.",
                "RAM — currently loaded playable Programs.",
                "Trash — the recycle pile.",
                "At player-turn start, previous RAM moves to Trash and the normal number of Programs is drawn.",
                "The normal draw count is 5 before modifiers. It is not a hard RAM cap; extra draws can expand RAM.",
                "Drawing from an empty Deck shuffles Trash back into Deck."),
            S("03 / Execute a Program", "Execution spends Power and moves that exact copy from RAM to Trash before applying its effect. Insufficient Power rejects the execution without consuming the Program.", "END TURN leaves unplayed RAM in place until the next player-turn start."),
            B("04 / Read the target",
                "One enemy — select a living, non-isolated enemy. Taunt constrains these Single-target Programs to a living, non-isolated taunter.",
                "Random enemy — the Program selects a living, non-isolated enemy randomly.",
                "All enemies — affects all living, non-isolated enemies.",
                "Your system — a self-targeted effect.",
                "Taunt does not redirect random-target or all-enemy Programs."),
            S("05 / Build your collection", "Choose a Program from a Program Chip reward or buy one at Code Smith. Owned copies can appear again.", "Code Smith can uninstall one copy for Credits, but cannot reduce total ownership below five copies. Loadout only inspects Programs.")
        ],

        "hostile_systems" =>
        [
            S("01 / Integrity and Firewall", "Enemy Integrity is its remaining health. Firewall absorbs ordinary incoming damage before Integrity unless bypassed. Enemy repairs can raise Integrity above its initial amount; they do not revive dead enemies.", "Current hostile Firewall clears at enemy-turn start. Firewall gained by an enemy action protects it through the following player turn."),
            S("02 / Read the Intent", "Intent is the projected next action under current conditions. Numeric previews show Attack damage, Firewall gain or repair. Other visible intents identify effects or Processing; Processing has no effect.", "Attack preview is before your Firewall absorption. Player actions and changing statuses can alter the projection. Higher-priority enemy actions can resolve first; screen position is not the action order."),
            B("03 / Damage and control indicators",
                "Strengthened — doubles applicable outgoing Program-hit or Attack damage per multiplier.",
                "Player Weakened — Program damage x0.5 next player turn, rounded down; expires at that turn end. Reapplication cannot stack, refresh or queue. Loot damage is unaffected.",
                "Enemy Weakened — halves outgoing Attack damage per stack, rounding down.",
                "Enemy Vulnerable — applicable Program damage and Infection x2 maximum. Reapplication does not stack, refresh or queue.",
                "Player Vulnerable — the next actual enemy Attack deals ×2 damage. Reapplication does not stack; non-Attacks and skips preserve it.",
                "Paralysis / PARALYZED — an enemy loses its next scheduled action; player paralysis skips the next player turn after upkeep.",
                "Bypass — your direct damage ignores enemy Firewall; it does not remove that Firewall.",
                "Taunt — Single-target Programs must target the first living taunter. Random and all-enemy Programs are unaffected."),
            S("04 / Infection", "Infection deals direct damage at enemy-turn start. Firewall does not absorb it. Virus adds independent instances, including repeated applications of the same Program.", "Each instance lasts three enemy turns. Isolation pauses Infection; paralysis does not. Vulnerable can amplify it; Strengthened and Program hit bonuses do not.", "Every direct Virus Infection is Patient Zero, with its own stored base damage. After Infection damage, deaths and expiration, each surviving active source infects one random living, non-isolated enemy with no current Infection. Secondary Infection starts with three fresh enemy turns and never spreads. The Patient Zero marker disappears when its Infection expires; reinfection through spread creates ordinary Infection. Spoof creates two direct spreading instances."),
            S("05 / Trust the boundary label", "Status indicators show remaining applications or the relevant player/enemy phase, action or attack boundary. A phase count is not a count of full rounds.", "Fixed Loot damage does not use Strengthened, Weakened, Vulnerable or Program hit bonuses. Firewall and Bypass still apply."),
            B("06 / Hostile Architecture", "ADAPT — each Program definition affects Behavioral AI once per player turn. Duplicate copies and free executions share the allowance; repeated effects are ignored on that AI while companions remain affected.", "PREDICT — Threat Intel secretly predicts one eligible RAM copy at player-turn start. When that copy affects any enemy, all active enemies gain 10 Firewall before the effect. Matching predictions grant 10 total for that execution. Later RAM arrivals are not retroactively selected.", "COUNTERATTACK 5 — Red Team retaliates once per player turn after surviving immediate Program or Loot Integrity damage. Firewall-only hits, lethal hits, Infection and delayed Payload do not trigger it.", "Zero Trust gives other active allies 8 Firewall, repairs active living allies including itself for 8, then attacks for 8.")
        ],

        "rewards_loot" =>
        [
            S("01 / A successful breach", "A successful ordinary Combat breach grants automatic Credits plus exactly one optional category: 50% Loot / 50% Program Chip. You may skip the optional reward and keep the Credits.", "A Store or Code Smith breach grants Credits and unlocks the service, without an optional reward."),
            S("02 / Resolve the choice", "Loot uses TAKE / SKIP. A Program Chip reveals three distinct Programs: CHOOSE PROGRAM / SKIP. Choose one copy or skip the choice.", "A Program Chip is a reward choice, not stored or equipped hardware. It is not sold in the Store. Taking a consumable does not activate it."),
            B("03 / Loot lifetimes", "Installed / Permanent — applies only while equipped in one of six Loot slots.", "Single use — activate manually during a playable combat turn; consumes one copy without Power.", "One battle — activate manually during combat without Power. Each definition can be activated once per battle; unused duplicates remain for later fights.", "A duration is an authored lifetime, not automatic per-turn renewal. Immediate Firewall or Power gains do not repeat each turn."),
            S("04 / Inspect Benefits and Drawbacks", "Read both sides of a Loot item before taking or using it. Some items change combat rules as well as resources.", "Owned Permanent definitions are normally excluded from Store and reward offers. Consumable duplicates are allowed. Permanent effects apply while equipped; each consumable copy uses its own slot. Click its amber slot body during a playable turn; i opens information safely.", "TAKE and CHOOSE decisions are saved. Resolve or skip the reward before continuing.")
        ],

        "services_loadout" =>
        [
            S("01 / Unlock and revisit", "Breach a Store or Code Smith first. Its first successful breach introduces the unlocked service; its Controlled node can then be revisited without another fight.", "Already-Controlled services remain usable at Alert 10. Unhacked services lock with the other ordinary targets."),
            B("02 / Store",
                "Finite stock: up to 6 Permanent Loot offers and 3 expendable offers.",
                "No Programs or Program Chips are sold here.",
                "Select an offer, then BUY for immediate purchase. One copy is added and its price deducted.",
                "No replenishment or reroll. SOLD marks a depleted or unavailable display position, not an item.",
                "Remaining stock stays the same on revisit and reload."),
            B("03 / Code Smith",
                "Six Program offers. Buying replaces exactly the bought slot; the other offers stay unchanged.",
                "Program pricing: Common 300, Uncommon 400, Rare 500 Credits; other rarities use 600.",
                "Repair +10 / +25 / +40 Integrity for 75 / 175 / 275 Credits.",
                "Partial repair still costs the full listed price. Full Integrity rejects repair without charge.",
                "Uninstall one owned Program copy for 300 Credits, with confirmation. Minimum: five total copies.",
                "Run upgrades affect every copy. Finite upgrades cost 300 Credits for I to II and 600 for II to III, within the authored cap. Brute Force upgrades cost 300 Credits each during playtesting."),
            B("04 / Loot Loadout",
                "Inventory is unlimited. Equip zero to six Loot copies in ordered slots.",
                "Each consumable copy occupies one slot. Only equipped Loot affects or appears in Combat.",
                "HACK opens PREPARE LOADOUT: START HACK saves equipment and attacks the original server; CANCEL discards the draft.",
                "Subnet LOADOUT opens the same manager without Combat. Select inventory Loot, then EQUIP into the first empty slot. Select equipped Loot to UNEQUIP. Full loadouts disable EQUIP; there are no manual ordering controls.",
                "Equipment locks during Combat. Consumed slots stay empty; inventory spares do not refill them.",
                "Purchases and rewards enter inventory only. Max Integrity clamps when capacity falls; re-equipping never heals.",
                "PROGRAMS / COLLECTION retains inspection and DROP LOOT. Dropping removes one copy without Credits; Program uninstall belongs to Code Smith.")
        ],

        "recovery_escape" =>
        [
            B("01 / Recovery sources",
                "Code Smith repairs Integrity for Credits.",
                "Repair consumables restore Integrity when used in combat, capped at Max Integrity.",
                "Permanent Max Integrity benefits increase capacity only while equipped. Acquisition and re-equipping do not restore current Integrity.",
                "Owned Loot with Integrity-on-kill benefits heals on player-caused kills, including Infection; automatic spawned-enemy shutdown does not trigger it.",
                "Completing a nonfinal Subnet and resolving its Mainframe reward fully restores Integrity to current Max Integrity."),
            S("02 / What does not heal", "There is no automatic heal between ordinary servers, on Jack Out, when buying a repair kit, when opening services or Loadout, or at final Victory. Buying a kit puts it in inventory; click its equipped slot body to activate it in combat.", "Integrity 0 is FLATLINED. A repair consumable is not an automatic revival."),
            S("03 / Jack Out", "JACK OUT is available on an idle, living, playable player turn. It exits immediately, without a roll, Power cost or separate penalty. It is unavailable during enemy actions, animation playback or a skipped player turn.", "No breach reward, conquest or Alert increase is granted. Current damage and consumed Loot persist. The target stays unhacked and reattackable while eligible; re-entry starts fresh enemy resources, Deck and combat state."),
            S("04 / Safe checkpoints", "Progress is saved at safe checkpoints. Combat is not saved turn by turn. Closing during combat resumes the pre-combat snapshot on Continue, not your current turn or RAM.", "Reward decisions and Subnet transitions are checkpointed. Reload preserves completed choices rather than rerolling them.", "If saving fails, relevant actions and navigation are blocked behind RETRY SAVE. Retry successfully before closing; unsaved progress may otherwise be lost.")
        ],

        "combat_rules" =>
        [
            B("01 / Player-turn start", "Reset Firewall to starting Firewall.", "Tick phase-timed statuses and apply self-damage directly to Integrity. Defeat stops the turn immediately.", "Refresh Power to Max Power.", "Move previous RAM to Trash, then draw the normal number of Programs. An empty Deck recycles shuffled Trash.", "If player paralysis is pending, upkeep still occurs. Power then becomes 0, the skip is consumed and the enemy phase begins automatically. There is no input or Jack Out opportunity in that skipped turn."),
            S("02 / Commands and End Turn", "Successful Program execution spends Power and moves that exact copy to Trash before its effects. Cleanup, eligible kill healing and terminal checks follow successful Program and Loot commands.", "END TURN sets Power to 0, expires effects ending this player turn and enters the enemy phase. Unplayed RAM stays until the next player-turn start."),
            B("03 / Enemy phase", "At enemy-turn start, clear current hostile Firewall, then tick phase-timed statuses.", "Apply Infection to living enemies and decrement its remaining applications. Process eligible kill healing and cleanup, then check terminal outcomes before actions.", "Snapshot surviving enemies in descending current-action priority; ties keep roster order. Each executes one action and advances its repeating action cursor.", "Paralysis loses that scheduled enemy action rather than postponing it. Newly spawned enemies wait until a later enemy phase to act.", "Stop on player death. Cleanup and terminal checks follow; otherwise the next player turn starts."),
            S("04 / Cleanup and the result", "Remove dead enemies and resolve eligible automatic shutdown of spawned support enemies. Automatic shutdown grants no Integrity-on-kill healing.", "Victory requires no living adversaries after cleanup. If both sides meet terminal conditions together, Defeat takes precedence."),
            B("05 / Damage arithmetic", "Immediate Program hit damage adds the installed Program hit bonus before applicable multipliers.", "Strengthened doubles applicable outgoing damage per multiplier. Player Weakened halves Program damage once, rounding down; Strengthened x2 and Weakened x0.5 combine to x1. Enemy Weakened halves Attack damage per stack. Enemy Vulnerable doubles applicable incoming damage once, maximum x2. Player Vulnerable doubles the next actual enemy Attack once and does not stack.", "Example: an 8-damage Program hit with a +1 hit bonus, one Strengthened multiplier and one Vulnerable stack deals 36 before Firewall: (8 + 1) × 2 × 2. Separately, a 9-damage enemy Attack with one Weakened stack becomes 4 before Firewall.", "Ordinary damage removes Firewall first; remaining damage lowers Integrity. Bypass ignores Firewall without removing it.", "Firewall-only Program damage never overflows into Integrity.", "Fixed damaging Loot uses its authored amount without these multipliers or Program hit bonuses. Firewall and Bypass still apply.", "Infection bypasses Firewall and can be multiplied by Vulnerable; it does not receive Strengthened, Weakened or Program hit bonuses."),
            B("06 / Status duration and reapplication", "Read the indicated action or turn boundary.", "Overclocker arms until the next direct damaging Program execution, which deals double damage. Only one Overclocker may be armed; it does not stack. Delayed damage and Loot are unaffected. Level I only; no upgrades.", "Adrenaline Chip can activate once per battle: Program damage x2 this turn, then Weakened next turn. Repeated chip use cannot stack. Equipped Volatile Core contributes its existing separate multiplier. Group Strengthen acts last and doubles Attack damage for all active enemies, including its caster, through the next enemy phase. It does not stack or refresh. Paralysis or a non-Attack still uses up that phase. Separate self-only buffs can end at the next executed Attack.", "Player Weakened affects the next player turn, then expires; pending or active reapplication cannot refresh or queue another turn.", "Enemy Weakened from Loot uses its existing status lifetime; separate applications stack.", "W0rm Vulnerable lasts through this player turn and the next. Enemy Vulnerable reapplication keeps the original lifetime without refresh or another multiplier. Action-bound Vulnerable from Loot also expires on a paralysis skip.", "Force Reboot isolates for two literal enemy turns. Local Firewall, Infection, statuses and action cursor freeze. Isolated enemies cannot act or be targeted; living isolated enemies block Victory. Spoof doubles Isolation to four enemy turns.", "Paralysis does not stack or extend an already-active paralysis.", "Backdoor grants Bypass for this player turn. Loot does not duplicate the same Bypass lifetime; player-turn and battle-long lifetimes can coexist.", "Taunt lasts through the intervening player turn and expires before the next enemy actions. Dead or isolated taunters do not constrain selection.", "Virus Infection instances stack independently for three enemy turns. Isolation pauses them; paralysis does not. Botnet consumes ALL current positive Power for a normal hit of 3X / 4X / 5X damage."),
            S("07 / Combat resources", "Firewall resets each player-turn start and has no gameplay maximum. Power refreshes to Max Power; consumable restoration cannot exceed it. Normal RAM draw count is not a maximum occupancy.", "One battle Loot may be activated once per definition per fight. Its immediate Firewall/Power gains do not renew each turn; sustained modifiers last for their stated lifetime.")
        ],

        "programs_loot_reference" => [
            S("PROGRAMS", "All authored Programs are listed below. Power and target describe execution; status lifetimes are relative to using the Program during your player turn.")
        ],

        "economy" =>
        [
            B("01 / Breach income", "Credits persist between servers and Subnets.", "Easy: 40 Credits • Normal: 60 Credits • Hard: 90 Credits • Very Hard: 130 Credits.", "Ordinary Combat grants exactly one optional category: 50% Loot / 50% Program Chip. Difficulty affects reward quality.", "Mainframes give larger rewards; their contents remain undisclosed until breach.", "Jack Out and Defeat grant no breach reward."),
            S("02 / Store", "Loot has item-specific prices, shown on each offer. Stock is finite with no replenishment or reroll. Buying a repair kit does not heal you immediately."),
            B("03 / Code Smith prices", "Programs: Common 300 / Uncommon 400 / Rare 500 Credits. Other rarities use the 600-Credit fallback.", "Repair +10 Integrity: 75 Credits.", "Repair +25 Integrity: 175 Credits.", "Repair +40 Integrity: 275 Credits.", "Partial repairs charge the full listed price; full Integrity rejects the transaction.", "Uninstall one Program copy: 300 Credits, with a five-copy minimum.", "A Program purchase replaces exactly its bought offer; the other five offers remain."),
            S("04 / Inventory is not a resale market", "DROP LOOT removes one copy and grants no Credits. Skipping a reward keeps the automatically awarded breach Credits, but gives no payment for the skipped item.")
        ],

        "glossary" =>
        [
            B("Run and network", "Run — one attempt through five sequential Subnets.", "Subnet — the current network, with its own Alert and services.", "Server / node — a gameplay target and its selectable map representation.", "Mainframe — the Subnet control core, locked at Alert 0–9 and exposed at 10.", "Alert — capped at 10; successful non-Mainframe breaches add difficulty-based Alert.", "Controlled / Hacked — Controlled labels breached servers and services; Hacked marks completed Subnet progression.", "Online / Exposed / Locked — available ordinary target / available Mainframe / unavailable target.", "Breach — a successful server encounter and its reward or service acknowledgement."),
            B("System and Programs", "Integrity — persistent health; 0 ends the Run.", "Max Integrity — your current healing ceiling.", "Firewall — absorbs ordinary damage; your Firewall resets to starting Firewall each player-turn start.", "Power — spent executing Programs, refreshed at player-turn start.", "RAM / Programs in Memory — currently loaded playable copies, not a hard occupancy cap.", "Deck — undrawn Program copies.", "Trash — executed and previous-turn Programs awaiting recycling into Deck.", "Program — executable software; owned copies are distinct in combat.", "Program Chip — a reward choice of one of three Programs, or skip; not equipped hardware.", "Intent — projected next enemy action under current conditions.", "Infection — enemy-turn-start damage with a remaining-application count."),
            B("Inventory and services", "Loot — inventory separate from Programs, with Benefits and possible Drawbacks.", "Installed / Permanent — Loot applied only while equipped.", "Consumable / Single use / One battle — Loot consumed on manual combat activation; duration does not promise repeated per-turn benefits.", "Credits — currency used in services.", "Store — a Controlled service selling finite Loot stock.", "Code Smith — a Controlled service for Programs, Integrity repairs and Program uninstall.", "Loot Loadout — six equipped slots separate from unlimited inventory. Equip uses the first empty slot; equipped copies are hidden from inventory. Programs / Collection retains inspection and one-copy Loot drops.", "Classified Data — placeholder for a hidden optional reward, not a resource."),
            B("Leaving combat", "Jack Out — leave a playable player turn, retaining damage and spent Loot without breach rewards or Alert increase.", "FLATLINED / Defeat — terminal zero-Integrity result.", "Run Complete / Victory — terminal completion of the fifth Mainframe and its reward review.")
        ],

        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };
}
