/*
 * Holds the fishing order's message table, where each Entry pairs a lookup key with a Russian and
 * an English text. TryGet finds an entry by exact key with a linear scan over All. EndKey and
 * PhaseKey build keys by adding a fixed prefix, so an end reason or phase name resolves only if
 * All holds a matching key. Several texts carry composite-format placeholders that the caller
 * fills in. Texts that start with a space, such as the clamped note and status.last, are fragments
 * meant to follow a finished sentence.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;

public static class FishingTexts
{
    /// <summary>
    /// Immutable key and text triple. default(Entry) has all three strings null, and TryGet hands
    /// that value out on a miss, so read Ru or En only after TryGet returned true.
    /// </summary>
    public readonly struct Entry
    {
        public readonly string Key;
        public readonly string Ru;
        public readonly string En;
        public Entry(string key,string ru,string en){Key=key;Ru=ru;En=en;}
    }
    /// <summary>
    /// Uses an ordinal, case-sensitive comparison, so "Fishing.End.Night" does not find
    /// "fishing.end.night". The first match in array order wins, so a duplicate key further down
    /// All could never be returned. Every key in All is non-null, so a null key finds nothing and
    /// returns false.
    /// </summary>
    public static bool TryGet(string key,out Entry entry)
    {
        foreach(var candidate in All)
        {
            if(string.Equals(candidate.Key,key,StringComparison.Ordinal)){entry=candidate;return true;}
        }
        entry=default(Entry);return false;
    }
    /// <summary>
    /// Enum ToString gives the member name, which is then lowercased with invariant culture, so a
    /// member named Night becomes "fishing.end.night". A numeric value with no named member prints
    /// as digits, such as "fishing.end.7", and that key is not in the table.
    /// </summary>
    public static string EndKey(FishingOrderEnd end){return "fishing.end."+end.ToString().ToLowerInvariant();}
    /// <summary>
    /// Unlike EndKey, the phase is not lowercased or checked, so it must already match a key suffix
    /// exactly, such as "cast". A null phase concatenates as empty and gives "fishing.phase.",
    /// which matches nothing.
    /// </summary>
    public static string PhaseKey(string phase){return "fishing.phase."+phase;}
    /// <summary>
    /// Within each entry the Russian and English texts use the same placeholder set, so one
    /// argument list fits either language. For example, accepted takes {0} to {2}, result takes {0}
    /// to {3}, and status.active takes {0} to {4}. A new entry must keep both texts aligned this
    /// way and use a key that no other entry already has.
    /// </summary>
    public static readonly Entry[] All=
    {
        new Entry("fishing.order.accepted",
            "Иду рыбачить: поймаю до {0} рыб, не больше {1} забросов.{2} Удочка и наживка — из моего рюкзака; встану у воды, где вижу рыбу, и буду ждать настоящую поклёвку.",
            "Going fishing: up to {0} fish, at most {1} casts.{2} The rod and bait come from my pack; I will stand at the water where I can see fish and wait for a real bite."),
        new Entry("fishing.order.clamped",
            " Число уменьшено до {0}: так задано в настройке [Fishing] MaxCatchPerOrder.",
            " The number was cut down to {0}: that is the [Fishing] MaxCatchPerOrder setting."),
        new Entry("fishing.refuse.disabled",
            "Рыбалка выключена в настройках ([Fishing] Enabled). Пока она отключена, я не рыбачу.",
            "Fishing is switched off in the settings ([Fishing] Enabled). I do not fish while it is off."),
        new Entry("fishing.refuse.notready",
            "Сейчас не могу рыбачить: нужен живой командир рядом, исправное состояние и загруженный мир",
            "I cannot fish now: I need my living commander nearby, a healthy state and a loaded world"),
        new Entry("fishing.refuse.busy",
            "Я занят другим поручением; сначала закончу его или скажи «отмена»",
            "I am busy with another order; I finish it first, or say \"cancel\""),
        new Entry("fishing.refuse.mode",
            "Рыбачить могу только когда иду за тобой, стою или охраняю место",
            "I can fish only while I follow you, stand or guard a place"),
        new Entry("fishing.refuse.night",
            "Ночью не рыбачу: темно и опасно у воды",
            "I do not fish at night: it is dark and dangerous at the water"),
        new Entry("fishing.refuse.danger",
            "Сейчас рыбачить нельзя: рядом угроза, холод, сырость или мне нужен отдых",
            "I cannot fish now: there is a threat, cold, wet weather or I need rest"),
        new Entry("fishing.refuse.norod",
            "У меня нет удочки в рюкзаке. Положи её мне во вкладке инвентаря или скажи «создай удочку»",
            "I have no fishing rod in my pack. Hand me one on the inventory tab or say \"make a fishing rod\""),
        new Entry("fishing.refuse.rodbroken",
            "Моя удочка сломана: починить или заменить её нужно до рыбалки",
            "My fishing rod is broken: it needs a repair or a replacement before I fish"),
        new Entry("fishing.refuse.nobait",
            "У меня нет наживки. Дай мне наживку для рыбалки во вкладке инвентаря",
            "I have no bait. Hand me fishing bait on the inventory tab"),
        new Entry("fishing.refuse.full",
            "Мой рюкзак слишком тяжёл для улова: сначала разгрузи или забери вещи",
            "My pack is too heavy for a catch: unload it or take some things first"),
        new Entry("fishing.refuse.held",
            "Прошлый улов записался не до конца, поэтому рыбачить пока не буду. Проверь, что рыба у меня в рюкзаке (или пропала), и введи в консоли (F5) lc_fish release: тогда продолжу",
            "The last catch was not fully recorded, so I will not fish for now. Check that the fish is in my pack (or gone), then type lc_fish release in the console (F5) and I will carry on"),
        new Entry("fishing.refuse.nobinding",
            "Не могу проверить устройство удочки и поплавка в этой версии игры, рыбалку не начинаю",
            "I cannot check the rod and float of this game version, so I do not start fishing"),
        new Entry("fishing.refuse.norodparts",
            "Эта удочка устроена не так, как штатная (бросок, поплавок или цена удара другие), рыбалку не начинаю",
            "This rod is not built like the stock one (cast, float or attack price differ), so I do not start fishing"),
        new Entry("fishing.refuse.nofish",
            "Рядом с водой я не вижу рыбы, которая клюнет на мою наживку",
            "I see no fish near the water that would take my bait"),
        new Entry("fishing.phase.prepare","достаю удочку","taking out the rod"),
        new Entry("fishing.phase.search","ищу место у воды","looking for a place at the water"),
        new Entry("fishing.phase.walk","иду к берегу","walking to the shore"),
        new Entry("fishing.phase.cast","забрасываю удочку","casting"),
        new Entry("fishing.phase.fish","жду поклёвку и вываживаю рыбу","waiting for a bite and reeling"),
        new Entry("fishing.phase.rest","перевожу дух: силы на исходе","catching my breath: my strength is low"),
        new Entry("fishing.status.active",
            "Рыбалка: {0}; поймано {1} из {2}, забросов {3} из {4}.",
            "Fishing: {0}; caught {1} of {2}, casts {3} of {4}."),
        new Entry("fishing.status.none",
            "Рыбалки у меня сейчас нет. Скажи «порыбачь» или «наловить рыбы 5»; нужны удочка и наживка в моём рюкзаке.",
            "I am not fishing now. Say \"go fishing\" or \"catch 5 fish\"; I need a rod and bait in my pack."),
        new Entry("fishing.status.last"," Последний раз: {0}"," Last time: {0}"),
        new Entry("fishing.result",
            "рыбалка закончена: поймано {0} из {1}, забросов {2}; {3}",
            "fishing is over: caught {0} of {1}, casts {2}; {3}"),
        new Entry("fishing.cancel.done","Бросаю рыбалку: поймано {0}.","Giving up fishing: caught {0}."),
        new Entry("fishing.memory","Рыбалка: {0}","Fishing: {0}"),
        new Entry("fishing.end.complete","задуманное количество поймано","the wished number is caught"),
        new Entry("fishing.end.castbudget","забросы закончились","the casts ran out"),
        new Entry("fishing.end.timedout","время поручения вышло","the order ran out of time"),
        new Entry("fishing.end.newcommand","ты дал другое поручение","you gave another order"),
        new Entry("fishing.end.commandergone","ты слишком далеко или недоступен","you are too far away or unavailable"),
        new Entry("fishing.end.modechanged","режим сменился","my mode changed"),
        new Entry("fishing.end.danger","рядом опасность или мне нужен отдых","there is danger or I need rest"),
        new Entry("fishing.end.night","наступила ночь","night fell"),
        new Entry("fishing.end.threat","рядом угроза, рыбалку прервали","a threat came near and the fishing was interrupted"),
        new Entry("fishing.end.norod","удочки больше нет","no rod any more"),
        new Entry("fishing.end.rodbroken","удочка сломалась","the rod broke"),
        new Entry("fishing.end.nobait","наживка кончилась","the bait ran out"),
        new Entry("fishing.end.full","рюкзак слишком тяжёл для улова","my pack is too heavy for a catch"),
        new Entry("fishing.end.tired","силы не восстанавливаются","my strength does not come back"),
        new Entry("fishing.end.nofish","у берега не нашлось подходящей рыбы или места","no fitting fish or place was found at the shore"),
        new Entry("fishing.end.held","запись улова не сошлась, нужна сверка","the catch record did not add up, it needs a check"),
        new Entry("fishing.end.rodunavailable","удочка не оказалась в руках","the rod did not come to my hands"),
        new Entry("fishing.end.disabled","рыбалку выключили в настройках","fishing was switched off in the settings"),
        new Entry("fishing.end.cancelled","рыбалку отменили","the fishing was cancelled"),
        new Entry("fishing.end.none","причина не названа","no reason given")
    };
}
