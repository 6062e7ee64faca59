/*
 * Maps each answer key from the ping policy to a Russian and an English sentence, reporting
 * through its return value whether the key is known.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The few lines the companion says when it answers a ping.  Russian and
/// English only, like the rest of the speaking lines.
/// </summary>
public static class PingFollowTexts
{
    public static bool TryGet( string key, out string ru, out string en )
    {
        // A C# string switch matches keys exactly and case-sensitively, and a null key matches no
        // case, so it falls through to the default branch.
        switch ( key )
        {
            case "ping.do.go":
                ru = "Иду к твоей метке.";
                en = "Heading to your ping.";
                return true;
            case "ping.refuse.state":
                ru = "Сейчас не могу откликнуться на метку: я не готов к приказам.";
                en = "I cannot answer the ping right now: I am not ready for orders.";
                return true;
            case "ping.refuse.point":
                ru = "Не понял, куда указывает метка.";
                en = "I cannot tell where the ping points.";
                return true;
            case "ping.refuse.combat":
                ru = "Иду к метке после боя: сейчас дерусь.";
                en = "I am fighting; I will not leave for the ping now.";
                return true;
            case "ping.refuse.sleeping":
                ru = "Сплю: к метке пойду, когда проснусь.";
                en = "I am asleep; tell me again when I wake.";
                return true;
            case "ping.refuse.ward":
                ru = "Метка стоит под чужой защитой: туда не пойду.";
                en = "The ping is inside someone else's ward; I will not go there.";
                return true;
            case "ping.refuse.water":
                ru = "Метка в глубокой воде: туда не пойду.";
                en = "The ping is in deep water; I will not go there.";
                return true;
            // Decide fills both placeholders with whole numbers: a point 312.4 m away under the
            // default 250 m limit gives "312" and "250", and an infinite or NaN distance shows as
            // "0".
            case "ping.refuse.far":
                // {0} metres there, {1} metres is my limit.
                ru = "Метка слишком далеко: {0} м, мой предел {1} м. Подойди ближе и отметь заново.";
                en = "The ping is too far: {0} m, my limit is {1} m. Come closer and ping again.";
                return true;
            // An unknown or null key yields false with both outputs set to empty strings, so
            // callers must check the return value rather than test the text.
            default:
                ru = "";
                en = "";
                return false;
        }
    }
}
