namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The compact family memory: remember WHY a structure blocked, its kind and a position key — never its coordinates printed to the player, never a permanent skip.</summary>
public sealed class ObstacleRouteBook
{
    public const int MaxRoutes = 8;
    public const float ExpirySeconds = 900f;
    public const float SamePlaceMeters = 3f;
    public const int ReportItems = 3;
    private readonly Route[] routes = new Route[MaxRoutes];
    private int count;
    private string goal = "";

    public string Goal => goal;
    public int Count => count;

    public void SetGoal(string key)
    {
        key = key ?? "";
        if (string.Equals(key, goal, System.StringComparison.Ordinal)) { return; }
        goal = key; count = 0; System.Array.Clear(routes, 0, routes.Length);
    }

    public void Reset() { goal = ""; count = 0; System.Array.Clear(routes, 0, routes.Length); }

    private static bool Dead(ObstacleRung rung) => rung == ObstacleRung.Blocked || rung == ObstacleRung.AskCommander;

    public void Note(in ObstacleFacts facts, in ObstacleDecision decision, float x, float z, float now)
    {
        if (!Dead(decision.Rung) || float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(z)) { return; }
        Expire(now);
        int index = Find(facts.Id, x, z);
        if (index < 0)
        {
            if (count >= MaxRoutes)
            {
                for (int i = 1; i < MaxRoutes; i++) { routes[i - 1] = routes[i]; }
                count = MaxRoutes - 1;
            }
            index = count++;
            routes[index] = new Route { Id = facts.Id, FirstAt = now };
        }
        routes[index].Kind = facts.Kind; routes[index].Rung = decision.Rung; routes[index].Reason = decision.Reason;
        routes[index].Protection = decision.Protection; routes[index].JumpWhy = decision.JumpWhy;
        routes[index].X = x; routes[index].Z = z; routes[index].LastAt = now; routes[index].Count++;
        routes[index].Prefab = facts.Prefab ?? "";
    }

    private int Find(long id, float x, float z)
    {
        for (int i = 0; i < count; i++)
        {
            if (id != 0 && routes[i].Id == id) { return i; }
            float dx = routes[i].X - x, dz = routes[i].Z - z;
            if (id == 0 && routes[i].Id == 0 && dx * dx + dz * dz <= SamePlaceMeters * SamePlaceMeters) { return i; }
        }
        return -1;
    }

    private void Expire(float now)
    {
        int keep = 0;
        for (int i = 0; i < count; i++)
        {
            if (now - routes[i].LastAt <= ExpirySeconds) { routes[keep++] = routes[i]; }
        }
        for (int i = keep; i < count; i++) { routes[i] = default; }
        count = keep;
    }

    public int Active(float now) { Expire(now); return count; }
    public bool IsKnownBlocked(long id, float x, float z, float now) { Expire(now); return Find(id, x, z) >= 0; }

    public bool TryGet(long id, out Route route)
    {
        for (int i = 0; i < count; i++)
        {
            if (routes[i].Id == id) { route = routes[i]; return true; }
        }
        route = default; return false;
    }

    /// <summary>At most three fresh items, newest first.</summary>
    public string Report(float now, bool english)
    {
        Expire(now);
        if (count == 0) { return ""; }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(ObstacleText.Format(ObstacleText.Raw(ObstacleText.Report, english), count.ToString(System.Globalization.CultureInfo.InvariantCulture), ""));
        int shown = 0;
        for (int i = count - 1; i >= 0 && shown < ReportItems; i--, shown++)
        {
            Route r = routes[i];
            if (shown > 0) { sb.Append("; "); }
            sb.Append(ObstacleClassifier.What(r.Kind, english)).Append(" (")
                .Append(ObstacleText.Format(ObstacleText.Raw(ObstacleText.WhyKey(r.Reason, r.Protection), english), "")).Append(')');
            if (r.Count > 1) { sb.Append(" x").Append(r.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }
        if (count > ReportItems) { sb.Append(english ? "; and " : "; и ещё ").Append((count - ReportItems).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        return sb.ToString();
    }

    public struct Route
    {
        public long Id;
        public ObstacleKind Kind;
        public ObstacleRung Rung;
        public ObstacleReason Reason;
        public ObstacleProtection Protection;
        public ObstacleReason JumpWhy;
        public float X; public float Z;
        public float FirstAt; public float LastAt;
        public int Count;
        public string Prefab;
    }
}
