using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Правила классификации ссылки на нативный источник добычи.
    /// Чистая логика без Unity/ZNet: мод даёт сюда только сырые факты о живом объекте — имя объекта,
    /// состояние иерархии, активность, наличие зоны — а решает только, считать ли ссылку действующей.
    /// </summary>
    public static class OreSourceRules
    {
        /// <summary>
        /// Окно терпимости, пока нативный источник ещё не завершил собственную инициализацию (Awake/Start).
        /// </summary>
        public const float InitializationGraceSeconds = 5f;

        /// <summary>
        /// Сколько не дошедших до готовности объектов отслеживать одновременно; ограничивает память.
        /// </summary>
        public const int InitializationTrackedMax = 64;

        /// <summary>
        /// Готовность камня: есть и области попадания (<i>HitAreas</i>), и второй маркер готовности.
        /// </summary>
        public static bool RockLifecycleReady(bool hitAreasPresent, bool privateViewPresent)
        {
            // If either marker is missing, Classify reports Uninitialized.
            return hitAreasPresent && privateViewPresent;
        }

        /// <summary>
        /// Имя объекта MineRock5 после его собственного Awake: сравнение без него
        /// не прошло бы на настоящем камне.
        /// </summary>
        public const string MineRock5RenamedObject = "___MineRock5 m_meshFilter";

        /// <summary>
        /// Базовое имя префаба из имени объекта сцены: всё до первой скобки или пробела.
        /// </summary>
        public static string NativePrefabName(string objectName)
        {
            // Null gives an empty name, which InstanceNameMatches never accepts.
            if (objectName == null) return "";
            // Первым вырезается самый левый разделитель, так что «CORE (Instance) (Clone)» и «CORE(Clone)» обе сворачиваются в «CORE».
            int cut = objectName.IndexOfAny(PrefabNameCuts);
            // With no separator the whole name is kept. A name starting with '(' cuts to empty.
            return cut < 0 ? objectName : objectName.Substring(0, cut);
        }

        /// <summary>
        /// Only '(' and space cut a name; other characters stay.
        /// </summary>
        static readonly char[] PrefabNameCuts = { '(', ' ' };

        /// <summary>
        /// Совпадает ли имя живого объекта с зарегистрированным префабом; для MineRock5 принимается
        /// и его переименованный объект.
        /// </summary>
        public static bool InstanceNameMatches(string rawObjectName, string registeredName, bool isMineRock5)
        {
            // Both names must be non-empty, so a name that cuts to empty can never match.
            if (string.IsNullOrEmpty(rawObjectName) || string.IsNullOrEmpty(registeredName)) return false;
            if (string.Equals(NativePrefabName(rawObjectName), registeredName, StringComparison.Ordinal))
                return true;
            // The renamed object is compared raw. NativePrefabName would cut it at its space and
            // return a shorter name.
            return isMineRock5 && string.Equals(rawObjectName, MineRock5RenamedObject, StringComparison.Ordinal);
        }

        /// <summary>
        /// Подходит ли вид источника к выходу: «Wood» дают деревья, остальное — камни.
        /// </summary>
        public static bool IsOutputProducerType(string output, bool treeLike, bool mineRock)
        {
            // The comparison is ordinal and case-sensitive. A null output falls to the mineRock
            // branch.
            return string.Equals(output, "Wood", StringComparison.Ordinal) ? treeLike : mineRock;
        }

        /// <summary>
        /// Ранг отказа для выбора самого информативного при нескольких отвергнутых кандидатах.
        /// </summary>
        public static int DenialRank(OreReadDenial denial, bool producerType)
        {
            // Kind-level denials rank above 0 only for a matching producer type. Every other
            // value, including any new one, ranks 2.
            switch (denial)
            {
                case OreReadDenial.None:
                case OreReadDenial.NotNativeSource:
                case OreReadDenial.NotThisOutput:
                    return 0;
                case OreReadDenial.Inactive:
                case OreReadDenial.WorldNotReady:
                case OreReadDenial.NoNetworkView:
                case OreReadDenial.NotRegisteredInstance:
                case OreReadDenial.UnregisteredPrefab:
                case OreReadDenial.NameMismatch:
                case OreReadDenial.ZoneNotLoaded:
                case OreReadDenial.UnsupportedKind:
                    return producerType ? 1 : 0;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Локализованный текст отказа плюс необязательная подробность в скобках.
        /// </summary>
        public static string DenialMessage(OreReadDenial denial, string detail)
        {
            // None and unknown values return an empty string with no suffix, even when a detail is
            // given.
            string suffix = string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]";
            switch (denial)
            {
                case OreReadDenial.NotNativeSource:
                    return CoreText.Text(OreSourceTexts.NotNativeSource) + suffix;
                case OreReadDenial.Inactive:
                    return CoreText.Text(OreSourceTexts.Inactive) + suffix;
                case OreReadDenial.WorldNotReady:
                    return CoreText.Text(OreSourceTexts.WorldNotReady) + suffix;
                case OreReadDenial.NoNetworkView:
                    return CoreText.Text(OreSourceTexts.NoNetworkView) + suffix;
                case OreReadDenial.NotRegisteredInstance:
                    return CoreText.Text(OreSourceTexts.NotRegisteredInstance) + suffix;
                case OreReadDenial.UnregisteredPrefab:
                    return CoreText.Text(OreSourceTexts.UnregisteredPrefab) + suffix;
                case OreReadDenial.NameMismatch:
                    return CoreText.Text(OreSourceTexts.NameMismatch) + suffix;
                case OreReadDenial.ZoneNotLoaded:
                    return CoreText.Text(OreSourceTexts.ZoneNotLoaded) + suffix;
                case OreReadDenial.UnsupportedKind:
                    return CoreText.Text(OreSourceTexts.UnsupportedKind) + suffix;
                case OreReadDenial.NotThisOutput:
                    return CoreText.Text(OreSourceTexts.NotThisOutput) + suffix;
                case OreReadDenial.InvalidTier:
                    return CoreText.Text(OreSourceTexts.InvalidTier) + suffix;
                case OreReadDenial.PlayerBuilt:
                    return CoreText.Text(OreSourceTexts.PlayerBuilt) + suffix;
                case OreReadDenial.ProtectedLocation:
                    return CoreText.Text(OreSourceTexts.ProtectedLocation) + suffix;
                case OreReadDenial.NotOrdinaryGround:
                    return CoreText.Text(OreSourceTexts.NotOrdinaryGround) + suffix;
                case OreReadDenial.NoOwnerPermission:
                    return CoreText.Text(OreSourceTexts.NoOwnerPermission) + suffix;
                case OreReadDenial.SourceDestroyed:
                    return CoreText.Text(OreSourceTexts.SourceDestroyed) + suffix;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Виды коллайдеров, для которых считается <i>Collider.ClosestPoint</i>: box, sphere, capsule
        /// и выпуклый mesh.
        /// </summary>
        public static bool ClosestPointSupported(
            bool box, bool sphere, bool capsule, bool mesh, bool convex)
        {
            // A non-convex mesh is excluded.
            return box || sphere || capsule || (mesh && convex);
        }

        /// <summary>
        /// Состояние области камня. <i>Uninitialized</i> — камень ещё не готов: «нет коллайдера» в этот
        /// момент не настоящий отказ.
        /// </summary>
        public static OreAreaState Classify(
            bool hitAreasPresent, bool privateViewPresent, bool colliderListed, float health)
        {
            // Readiness is checked first, so a missing collider during initialization is reported
            // as Uninitialized, not NotAnArea.
            if (!RockLifecycleReady(hitAreasPresent, privateViewPresent))
                return OreAreaState.Uninitialized;
            if (!colliderListed) return OreAreaState.NotAnArea;
            // The negated comparison makes NaN health count as Depleted.
            if (!(health > 0f)) return OreAreaState.Depleted;
            return OreAreaState.Healthy;
        }

        /// <summary>
        /// Отказ ожидания готовности: источник ещё не доведён своим Awake/Start до готового состояния.
        /// </summary>
        public static string PendingMessage(string identity)
        {
            return CoreText.Format(OreSourceTexts.Pending, identity);
        }

        /// <summary>
        /// Отказ исчерпания: ни одна доступная область источника не несёт положительного здоровья.
        /// </summary>
        public static string ExhaustedMessage(string identity)
        {
            return CoreText.Format(OreSourceTexts.Exhausted, identity);
        }

        /// <summary>
        /// Отказ: коллайдеры залежи не сопоставлены с её областями попадания.
        /// </summary>
        public static string NotAnAreaMessage(string identity)
        {
            return CoreText.Format(OreSourceTexts.NotAnArea, identity);
        }

        /// <summary>
        /// Отказ радиуса: источник найден, но его доступная часть вне заданного радиуса.
        /// </summary>
        public static string OutsideRadiusMessage(string identity)
        {
            return CoreText.Format(OreSourceTexts.OutsideRadius, identity);
        }

        /// <summary>
        /// Отказ истечения: источник не стал готов за время грации инициализации.
        /// </summary>
        public static string ExpiredMessage(string identity)
        {
            // The seconds are formatted with no decimals in the current culture, so 5 gives "5".
            return CoreText.Format(OreSourceTexts.Expired, identity, InitializationGraceSeconds.ToString("0"));
        }
    }

    /// <summary>
    /// Время первого наблюдения не готовых объектов по их идентификатору.
    /// Чистая структура — без Unity, проверяется изолированно.
    /// </summary>
    public sealed class OreInitializationTracker
    {
        readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();
        readonly List<int> stale = new List<int>(); // переиспользуется при очистке, без аллокации

        /// <summary>Сколько объектов сейчас отслеживается.</summary>
        public int Count => firstSeen.Count;

        /// <summary>
        /// <i>RetryNextCycle</i> — наблюдался не дольше <see cref="OreSourceRules.InitializationGraceSeconds"/>;
        /// <i>Expired</i> — дольше, либо трекер уже заполнен, либо время недопустимо.
        /// </summary>
        public OreInitDecision Observe(int sourceId, float now)
        {
            // Non-finite time is rejected without recording the id.
            if (float.IsNaN(now) || float.IsInfinity(now)) return OreInitDecision.Expired; // недопустимое время
            if (!firstSeen.TryGetValue(sourceId, out float first))
            {
                // When the tracker is full, only new ids expire. Tracked ids are still judged by
                // elapsed time.
                if (firstSeen.Count >= OreSourceRules.InitializationTrackedMax)
                    return OreInitDecision.Expired; // потолок памяти
                firstSeen[sourceId] = now;
                return OreInitDecision.RetryNextCycle;
            }
            // The bound is inclusive: a first sighting at 10.0 still retries at 15.0 and expires
            // at 15.01. An expired entry stays until Retain or Clear removes it.
            return now - first <= OreSourceRules.InitializationGraceSeconds
                ? OreInitDecision.RetryNextCycle : OreInitDecision.Expired;
        }

        /// <summary>
        /// Забывает объекты, которых нет среди ещё ожидающих.
        /// </summary>
        public void Retain(ICollection<int> stillPending)
        {
            // Null throws rather than being taken as "nothing pending".
            if (stillPending == null) throw new ArgumentNullException(nameof(stillPending));
            // Ids are collected first, because the dictionary cannot change while its keys are
            // being enumerated.
            stale.Clear();
            foreach (int id in firstSeen.Keys)
                if (!stillPending.Contains(id)) stale.Add(id);
            foreach (int id in stale) firstSeen.Remove(id);
            stale.Clear();
        }

        public void Clear()
        {
            firstSeen.Clear();
        }
    }

    /// <summary>
    /// Тексты отказов нативного источника добычи.
    /// </summary>
    public static class OreSourceTexts
    {
        public static readonly CoreLine NotNativeSource = new CoreLine("core.oresource.notnativesource",
            "Объект не является нативным источником добычи",
            "The object is not a native harvest source");
        public static readonly CoreLine Inactive = new CoreLine("core.oresource.inactive",
            "Источник добычи неактивен в иерархии сцены",
            "The harvest source is inactive in the scene hierarchy");
        public static readonly CoreLine WorldNotReady = new CoreLine("core.oresource.worldnotready",
            "Сцена или зоны мира ещё не готовы",
            "The scene or the world zones are not ready yet");
        public static readonly CoreLine NoNetworkView = new CoreLine("core.oresource.nonetworkview",
            "У источника нет действующего объекта в мире игры",
            "The source has no live object in the game world");
        public static readonly CoreLine NotRegisteredInstance = new CoreLine("core.oresource.notregisteredinstance",
            "Источник не найден среди объектов этой сцены",
            "The source is not found among the objects of this scene");
        public static readonly CoreLine UnregisteredPrefab = new CoreLine("core.oresource.unregisteredprefab",
            "Игра не знает такой источник (его нет в списке объектов мира)",
            "The game does not know such a source (it is not in the list of world objects)");
        public static readonly CoreLine NameMismatch = new CoreLine("core.oresource.namemismatch",
            "Имя объекта источника не совпадает с зарегистрированным prefab",
            "The source object's name does not match the registered prefab");
        public static readonly CoreLine ZoneNotLoaded = new CoreLine("core.oresource.zonenotloaded",
            "Зона источника не загружена",
            "The source's zone is not loaded");
        public static readonly CoreLine UnsupportedKind = new CoreLine("core.oresource.unsupportedkind",
            "Неподдерживаемый тип нативного источника",
            "Unsupported kind of native source");
        public static readonly CoreLine NotThisOutput = new CoreLine("core.oresource.notthisoutput",
            "Источник не выдаёт запрошенный ресурс по реальным таблицам и ярусу",
            "The source does not yield the requested resource by the real tables and tier");
        public static readonly CoreLine InvalidTier = new CoreLine("core.oresource.invalidtier",
            "У источника некорректный ярус инструмента",
            "The source has an invalid tool tier");
        public static readonly CoreLine PlayerBuilt = new CoreLine("core.oresource.playerbuilt",
            "Цель относится к постройке или посадке игрока",
            "The target belongs to a player's building or planting");
        public static readonly CoreLine ProtectedLocation = new CoreLine("core.oresource.protectedlocation",
            "Цель находится в защищённой нативной локации",
            "The target is in a protected native location");
        public static readonly CoreLine NotOrdinaryGround = new CoreLine("core.oresource.notordinaryground",
            "Не подтверждён обычный участок добычи вне обработанной земли",
            "An ordinary harvest spot outside cultivated ground is not confirmed");
        public static readonly CoreLine NoOwnerPermission = new CoreLine("core.oresource.noownerpermission",
            "Нет текущего разрешения хозяина на добычу в зоне оберега",
            "There is no current permission from the owner to harvest in a ward zone");
        public static readonly CoreLine SourceDestroyed = new CoreLine("core.oresource.sourcedestroyed",
            "Источник добычи уже разрушен",
            "The harvest source is already destroyed");
        public static readonly CoreLine Pending = new CoreLine("core.oresource.pending",
            "Нативная залежь «{0}» ещё не завершила собственную инициализацию (Start/Awake); повторю поиск в следующем цикле",
            "The native deposit \"{0}\" has not finished its own initialization (Start/Awake) yet; I will search again next cycle");
        public static readonly CoreLine Exhausted = new CoreLine("core.oresource.exhausted",
            "Все доступные зоны нативной залежи «{0}» уже разрушены; источник исчерпан в загруженной части радиуса",
            "All reachable zones of the native deposit \"{0}\" are already destroyed; the source is exhausted in the loaded part of the radius");
        public static readonly CoreLine NotAnArea = new CoreLine("core.oresource.notanarea",
            "Коллайдеры нативной залежи «{0}» не сопоставлены с её областями попадания (ABI/слои не подтверждены)",
            "The colliders of the native deposit \"{0}\" are not matched to its hit areas (ABI/layers not confirmed)");
        public static readonly CoreLine OutsideRadius = new CoreLine("core.oresource.outsideradius",
            "Нативная залежь «{0}» найдена, но её доступная часть вне заданного радиуса",
            "The native deposit \"{0}\" is found, but its reachable part is outside the given radius");
        public static readonly CoreLine Expired = new CoreLine("core.oresource.expired",
            "Нативная залежь «{0}» не завершила собственную инициализацию за {1} с; цель не принята (источник не готов)",
            "The native deposit \"{0}\" did not finish its own initialization in {1} s; the target was not accepted (the source is not ready)");
        /// <summary>
        /// This is kept last because static initializers run in textual order. Lines declared below
        /// it would still be null here.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(OreSourceTexts));
    }
}
