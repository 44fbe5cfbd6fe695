// Stand-in for the game's assembly (global namespace, as in the game): the star cluster, the Dark Fog
// hives and their tinders, with only the members the plug-in uses. Its rules are plain ones of its own,
// not the game's: a tick fills the builders, a docked tinder whose builder is full is sent to the
// nearest star with a free orbit, it sails there and realizes the hive it was sent to.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public enum EStarType
{
    MainSeqStar,
    GiantStar,
    WhiteDwarf,
    NeutronStar,
    BlackHole,
}

public class StarData
{
    public int index;
    public string name;
    public string overrideName;
    public EStarType type;
    public int maxHiveCount;

    public string displayName => string.IsNullOrEmpty(overrideName) ? name : overrideName;
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
}

public class GameData
{
    public SpaceSector spaceSector;
}

public static class GameMain
{
    /// <summary>Null until the host enters a game.</summary>
    public static GameData data;
}

public static class Localization
{
    public static int CurrentLanguageLCID = 1033;
}

public class DataPool<T> where T : struct
{
    public T[] buffer = new T[8];
    /// <summary>Slot 0 is never handed out.</summary>
    public int cursor = 1;

    public int Alloc()
    {
        if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        return cursor++;
    }
}

public struct DFBuilderComponent
{
    public const int FullMatter = 180, FullEnergy = 180, FullSp = 180;

    public int id;
    public int matter;
    public int maxMatter;
    public int energy;
    public int maxEnergy;
    public int sp;
    public int spMax;

    /// <summary>Matter and energy fill three times faster than sp.</summary>
    public void GameTick()
    {
        matter = Math.Min(maxMatter, matter + 3);
        energy = Math.Min(maxEnergy, energy + 3);
        sp = Math.Min(spMax, sp + 1);
    }
}

public struct DFTinderComponent
{
    public const int StageDocked = 254, StageTakeOff = -1, StageSailing = 0, StageLanded = 1;
    public const float CruiseSpeed = 1200f, Acceleration = 100f, StarSpacing = 12000f;

    public int id;
    public int originHiveAstroId;
    public int targetHiveAstroId;
    public int builderId;
    public int stage;
    public int direction;
    public float uSpeed;
    /// <summary>Metres left to the target hive.</summary>
    public float distance;
    public int[] starBlankOrbitCount;
    public int[] sortedStarIndices;
    public int[] starValues;

    /// <summary>Free orbits per star, and the stars with one other than the origin's, nearest index first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateSortedStarIndices(SpaceSector sector)
    {
        StarData[] stars = sector.galaxy.stars;
        int origin = sector.GetHiveByAstroId(originHiveAstroId).starData.index;
        starBlankOrbitCount = new int[stars.Length];
        var sorted = new List<int>();
        for (int i = 0; i < stars.Length; i++)
        {
            starBlankOrbitCount[i] = Math.Max(0, stars[i].maxHiveCount - sector.HiveCount(i));
            if (i != origin && starBlankOrbitCount[i] > 0) sorted.Add(i);
        }
        sorted.Sort((a, b) => Math.Abs(a - origin) != Math.Abs(b - origin)
            ? Math.Abs(a - origin).CompareTo(Math.Abs(b - origin)) : a.CompareTo(b));
        sortedStarIndices = sorted.ToArray();
        starValues = sorted.ConvertAll(i => Math.Abs(i - origin)).ToArray();
    }

    /// <summary>Once matter, energy and sp are all full, a new hive goes on the first star of the list and the tinder is sent there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareDispatchLogic(EnemyDFHiveSystem hive)
    {
        DFBuilderComponent b = hive.builders.buffer[builderId];
        if (b.matter < b.maxMatter || b.energy < b.maxEnergy || b.sp < b.spMax) return;
        GenerateSortedStarIndices(hive.sector);
        if (sortedStarIndices.Length == 0) return;
        EnemyDFHiveSystem target = hive.sector.TryCreateNewHive(hive.sector.galaxy.stars[sortedStarIndices[0]]);
        if (target != null) DispatchFromHive(hive.sector, target.hiveAstroId);
    }

    public void DispatchFromHive(SpaceSector sector, int astroId)
    {
        EnemyDFHiveSystem origin = sector.GetHiveByAstroId(originHiveAstroId);
        EnemyDFHiveSystem target = sector.GetHiveByAstroId(astroId);
        targetHiveAstroId = astroId;
        stage = StageTakeOff;
        direction = 1;
        distance = StarSpacing * (Math.Abs(target.starData.index - origin.starData.index) + 1);
        origin.RemoveIdle(id);
        Console.WriteLine($"[game] tinder {id} of hive {originHiveAstroId} dispatched to hive {astroId} at {target.starData.displayName}");
    }

    /// <summary>Moves by uSpeed, then brings uSpeed toward the cruise speed; on arrival the target hive is realized.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TinderSailLogic(SpaceSector sector)
    {
        distance -= uSpeed;
        if (distance <= 0f)
        {
            stage = StageLanded;
            EnemyDFHiveSystem target = sector.GetHiveByAstroId(targetHiveAstroId);
            if (!target.realized) target.Realize(1);
            Console.WriteLine($"[game] tinder {id} of hive {originHiveAstroId} landed at hive {targetHiveAstroId}");
            return;
        }
        uSpeed = uSpeed < CruiseSpeed ? Math.Min(CruiseSpeed, uSpeed + Acceleration) : Math.Max(CruiseSpeed, uSpeed - Acceleration);
    }
}

public class EnemyDFHiveSystem
{
    public SpaceSector sector;
    public StarData starData;
    public int hiveAstroId;
    public int hiveOrbitIndex;
    public bool realized;
    public EnemyDFHiveSystem nextSibling;
    public int ticks;
    public DataPool<DFTinderComponent> tinders = new DataPool<DFTinderComponent>();
    public DataPool<DFBuilderComponent> builders = new DataPool<DFBuilderComponent>();
    /// <summary>Null while the hive is not realized.</summary>
    public int[] tinderDocks;
    public int[] idleTinderIds;
    public int idleTinderCount;

    private readonly List<int> _deferredTinders = new List<int>();

    /// <summary>A realized hive gets its docks, each with a docked tinder.</summary>
    public void Realize(int docks)
    {
        realized = true;
        tinderDocks = new int[docks];
        idleTinderIds = new int[docks];
        for (int d = 0; d < docks; d++) AddTinderDeferred(d);
        ExecuteDeferredEnemyChange();
    }

    public void AddTinderDeferred(int dockIndex)
    {
        _deferredTinders.Add(dockIndex);
    }

    /// <summary>Each deferred tinder docks with an empty builder of its own.</summary>
    public void ExecuteDeferredEnemyChange()
    {
        foreach (int dock in _deferredTinders)
        {
            int b = builders.Alloc();
            builders.buffer[b] = new DFBuilderComponent
            {
                id = b,
                maxMatter = DFBuilderComponent.FullMatter,
                maxEnergy = DFBuilderComponent.FullEnergy,
                spMax = DFBuilderComponent.FullSp,
            };
            int t = tinders.Alloc();
            tinders.buffer[t] = new DFTinderComponent
            {
                id = t,
                originHiveAstroId = hiveAstroId,
                builderId = b,
                stage = DFTinderComponent.StageDocked,
            };
            idleTinderIds[idleTinderCount++] = t;
            tinderDocks[dock] = t;
        }
        _deferredTinders.Clear();
    }

    public void RemoveIdle(int tinderId)
    {
        int i = Array.IndexOf(idleTinderIds, tinderId, 0, idleTinderCount);
        if (i < 0) return;
        idleTinderIds[i] = idleTinderIds[--idleTinderCount];
    }

    public void GameTick()
    {
        if (!realized) return;
        ticks++;
        for (int b = 1; b < builders.cursor; b++) builders.buffer[b].GameTick();
        for (int i = 1; i < tinders.cursor; i++)
        {
            ref DFTinderComponent t = ref tinders.buffer[i];
            if (t.id != i) continue;
            if (t.stage == DFTinderComponent.StageDocked && t.direction == 0) t.PrepareDispatchLogic(this);
            else if (t.stage == DFTinderComponent.StageTakeOff) t.stage = DFTinderComponent.StageSailing;
            else if (t.stage == DFTinderComponent.StageSailing) t.TinderSailLogic(sector);
            else if (t.stage == DFTinderComponent.StageLanded) t = default;
        }
    }
}

public class SpaceSector
{
    public GalaxyData galaxy = new GalaxyData();
    /// <summary>By star index: the first hive of that star, the others linked through nextSibling.</summary>
    public EnemyDFHiveSystem[] dfHives = new EnemyDFHiveSystem[0];

    public EnemyDFHiveSystem GetHiveByAstroId(int astroId)
    {
        int star = (astroId - 1000001) / 8;
        if (astroId <= 1000000 || star >= dfHives.Length) return null;
        for (var h = dfHives[star]; h != null; h = h.nextSibling)
            if (h.hiveAstroId == astroId) return h;
        return null;
    }

    public int HiveCount(int starIndex)
    {
        int n = 0;
        for (var h = dfHives[starIndex]; h != null; h = h.nextSibling) n++;
        return n;
    }

    /// <summary>An unrealized hive on the star's lowest free orbit, or null when the star is full.</summary>
    public EnemyDFHiveSystem TryCreateNewHive(StarData star)
    {
        if (HiveCount(star.index) >= star.maxHiveCount) return null;
        for (int orbit = 0; orbit < 8; orbit++)
            if (GetHiveByAstroId(1000000 + 8 * star.index + orbit + 1) == null) return AddHive(star, orbit);
        return null;
    }

    public EnemyDFHiveSystem AddHive(StarData star, int orbit)
    {
        var hive = new EnemyDFHiveSystem
        {
            sector = this,
            starData = star,
            hiveOrbitIndex = orbit,
            hiveAstroId = 1000000 + 8 * star.index + orbit + 1,
        };
        if (dfHives[star.index] == null) dfHives[star.index] = hive;
        else
        {
            var last = dfHives[star.index];
            while (last.nextSibling != null) last = last.nextSibling;
            last.nextSibling = hive;
        }
        return hive;
    }

    public void GameTick()
    {
        foreach (var first in dfHives)
            for (var h = first; h != null; h = h.nextSibling) h.GameTick();
    }
}
