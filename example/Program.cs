// The host's part: loads this mod folder into the stand-in for the game, runs its start as the game does,
// starts a game and a map with colonists and beds, and ticks it through a day and a night, printing each
// message and letter the mod sends.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);

LoadedModManager.LoadMod(root);
StaticConstructorOnStartupUtility.CallAll();
// Both handlers are attached before the first tick, so each message and letter sent during the run
// is printed with the tick it was sent on, padded to six characters.
Messages.Sent += m => Console.WriteLine($"[{Find.TickManager.TicksGame,6}] Message: {m.text}");
LetterStack.Received += l => Console.WriteLine($"[{Find.TickManager.TicksGame,6}] Letter: {l.label} - {l.text}");

Game game = new Game();
Current.Game = game;
game.factionManager.Add(new Faction { def = DefDatabase<FactionDef>.GetNamed("PlayerColony") });
// Add gives each faction its list index as loadID, so the colony is 0 and the pirates 1; the
// raider below takes allFactions[1] and depends on this order.
game.factionManager.Add(new Faction { def = DefDatabase<FactionDef>.GetNamed("Pirate"), hostileToPlayer = true });
Map map = new Map();
game.maps.Add(map);
game.FillComponents();
map.FillComponents();
// CellRect(5, 5, 30, 30) makes x and z 5 through 34 home, which covers the colonists on row z 10
// and the beds on row z 20 but not the raider at (40, 40).
foreach (IntVec3 c in new CellRect(5, 5, 30, 30).Cells) map.areaManager.Home[c] = true;
Zone_Stockpile stockpile = new Zone_Stockpile();
stockpile.cells.AddRange(new CellRect(30, 5, 4, 4).Cells);
map.zoneManager.RegisterZone(stockpile);

string[] names = { "Ann", "Bea", "Cid", "Dan" };
var colonists = names.Select((n, i) =>
{
    Pawn p = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Colonist"), Faction.OfPlayer);
    p.Name = new Name(n, n, "Doe");
    // Colonists stand three cells apart, Ann at x 10, Bea 13, Cid 16 and Dan 19; each bed is
    // spawned at the same x on row z 20.
    GenSpawn.Spawn(p, new IntVec3(10 + 3 * i, 0, 10), map);
    return p;
}).ToList();
var beds = colonists.Select((p, i) => (Building_Bed)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Bed")), new IntVec3(10 + 3 * i, 0, 20), map)).ToList();
Pawn raider = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Pirate"), game.factionManager.allFactions[1]);
raider.Name = new Name("Raider", "Raider", "Doe");
GenSpawn.Spawn(raider, new IntVec3(40, 0, 40), map);
AnomalyResurrectionRitual.AnomalyResurrectionRitualMod.Settings.dreamStartChance = 1f;

for (int tick = 1; tick <= GenDate.TicksPerDay + GenDate.TicksPerHour * 8; tick++)
{
    game.Tick();
    int hour = GenLocalDate.HourOfDay(map);
    // The raider dies twelve hours in and Dan two hours later; Dan gets no sleep orders and is
    // left out of the final printout.
    if (tick == GenDate.TicksPerHour * 12) raider.Kill(null);
    if (tick == GenDate.TicksPerHour * 14) colonists[3].Kill(null);
    // DayTick % TicksPerHour is 0 only on an hour's first tick, so the sleep orders go out once at
    // 22:00, not on every tick of that hour; the 6:00 wake-up works the same way.
    if (hour == 22 && GenLocalDate.DayTick(map) % GenDate.TicksPerHour == 0)
        for (int i = 0; i < 3; i++) colonists[i].jobs.TryTakeOrderedJob(new Job { def = JobDefOf.LayDown, targetA = beds[i], forceSleep = true });
    if (hour == 6 && GenLocalDate.DayTick(map) % GenDate.TicksPerHour == 0)
        for (int i = 0; i < 3; i++) colonists[i].jobs.EndCurrentJob(JobCondition.InterruptForced);
    map.MapUpdate();
}

foreach (Pawn p in colonists.Take(3))
    Console.WriteLine($"{p.LabelShortCap}: {string.Join(", ", p.health.hediffSet.hediffs.Select(h => h.Label))}");
Console.WriteLine($"Stored souls: {string.Join(", ", AnomalyResurrectionRitual.GameComponent_ResurrectionSoulStorage.Current.Souls.Select(s => s.Label))}");
