using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Compara lo que un personaje tiene con lo que una actividad necesita y
    /// devuelve la lista de carencias.
    ///
    /// Puro y sin estado: recibe hechos, peticion y conocimiento, devuelve un
    /// veredicto y no consulta reloj, disco ni red.
    /// </summary>
    public static class ReadinessEvaluator
    {
        /// <summary>Fraccion del daño nominal del arma que se cuenta por golpe.</summary>
        public const float WeaponSkillFactor = 0.6f;

        /// <summary>Espera mientras dura una tormenta.</summary>
        public const float WeatherWaitSeconds = 300f;

        // Orden de revision = prioridad de la carencia.
        const int PAlive = 0;
        /// <summary>
        /// Gaps sort ascending, so lower values come first in the verdict. The gaps between values
        /// leave room for the literal priorities 1, 71 and 81 used below.
        /// </summary>
        const int PDeath = 1;
        const int PDanger = 5;
        const int PDaylight = 10;
        const int PWeather = 12;
        const int PCold = 13;
        const int PHealth = 20;
        const int PStamina = 21;
        const int PFoodActive = 25;
        const int PMaxStat = 27;
        const int PRepair = 30;
        const int PArmor = 40;
        const int PArmorPieces = 41;
        const int PWeapon = 42;
        const int PBow = 48;
        const int PAmmo = 50;
        const int PTool = 55;
        const int PFoodStock = 60;
        const int PPotion = 65;
        const int PCapacity = 70;
        const int PHome = 80;
        const int PKnowledge = 90;

        /// <summary>
        /// Cuanto se eleva la exigencia por las muertes ya sufridas: a partir de la
        /// segunda, un 15 % por muerte, con techo 1.6.
        /// </summary>
        public static float DeathStrictness(int deaths)
        {
            // Zero or one death gives 1. Then 2 deaths give 1.15, 3 give 1.3, and 5 or more reach
            // the 1.6 cap.
            return deaths > 1 ? Math.Min(1.6f, 1f + 0.15f * (deaths - 1)) : 1f;
        }

        /// <summary>
        /// Factor de exigencia segun la memoria del personaje: muerte y aceptacion de riesgo.
        /// </summary>
        public static float Strictness(ReadinessFacts facts)
        {
            // SafetyLevel is clamped to 0..3, adding up to 30 %. For example, 3 deaths (1.3) with
            // safety 2 (1.2) give 1.56; the product is capped at 1.6.
            return Math.Min(1.6f, DeathStrictness(facts.DeathCount)
                * (1f + 0.1f * Math.Max(0, Math.Min(3, facts.SafetyLevel))));
        }

        /// <summary>
        /// Exigencia segun el personaje y segun la campana: el riesgo de la campana
        /// tambien sube la exigencia.
        ///
        /// <para>Multiplicador por escalon, sin curva, igual que el del nivel de seguridad y
        /// con el mismo capado.</para>
        /// </summary>
        public static float Strictness(ReadinessFacts facts, CampaignRisk risk)
        {
            // Each risk step adds 6 %, so risk 2 multiplies by 1.12. The product shares the same
            // 1.6 cap.
            return Math.Min(1.6f, DeathStrictness(facts.DeathCount)
                * (1f + 0.1f * Math.Max(0, Math.Min(3, facts.SafetyLevel)))
                * (1f + 0.06f * (byte)risk));
        }

        /// <summary>
        /// Reduce hechos, peticion y conocimiento a un veredicto ordenado por prioridad.
        /// </summary>
        public static ReadinessVerdict Evaluate(ReadinessFacts facts, ReadinessRequest request,
            IReadinessKnowledge knowledge = null, ReadinessMode mode = ReadinessMode.Start)
        {
            // Knowledge may be null; facts and request may not.
            if (facts == null) throw new ArgumentNullException("facts");
            if (request == null) throw new ArgumentNullException("request");
            ReadinessProfile profile = ReadinessProfiles.For(request.Activity);
            ReadinessVerdict verdict = new ReadinessVerdict
            {
                Activity = request.Activity,
                Subject = request.Subject ?? ""
            };
            Run run = new Run(verdict, facts, request, profile, knowledge, mode);
            run.Execute();
            // Ties are broken by the Need enum value. List.Sort is unstable, so gaps that share
            // both priority and Need keep no guaranteed order.
            verdict.Gaps.Sort(delegate(ReadinessGap a, ReadinessGap b)
            {
                return a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : a.Need.CompareTo(b.Need);
            });
            // Only a mandatory gap whose remedy is Ask flags the player. Mandatory gaps with
            // remedy None, such as danger or death, block without asking.
            foreach (ReadinessGap g in verdict.Gaps)
                if (g.Mandatory && g.Remedy == ReadinessRemedy.Ask) { verdict.NeedsPlayer = true; break; }
            return verdict;
        }

        sealed class Run
        {
            readonly ReadinessVerdict v;
            readonly ReadinessFacts f;
            readonly ReadinessRequest r;
            readonly ReadinessProfile p;
            readonly IReadinessKnowledge kb;
            readonly ReadinessMode mode;

            // La exigencia, la relajacion de la espera y el tiempo planificado van
            // precalculados: se leen en cada comprobacion.
            readonly float strict;
            /// <summary>
            /// Thresholds are multiplied by relax, and ceilings (weight, kill hits) are divided by
            /// it. Both loosen by the same 15 % while holding.
            /// </summary>
            readonly float relax;
            /// <summary>
            /// A zero, negative, NaN or infinite request value falls back to the profile's planned
            /// seconds.
            /// </summary>
            readonly float planned;

            // La ficha del jefe resuelta y la amenaza que la abrio.
            ReadinessBossKit kit;
            ReadinessThreat bossThreat;

            internal Run(ReadinessVerdict verdict, ReadinessFacts facts, ReadinessRequest request, ReadinessProfile profile,
                IReadinessKnowledge knowledge, ReadinessMode mode)
            {
                v = verdict; f = facts; r = request; p = profile; kb = knowledge; this.mode = mode;
                strict = ReadinessEvaluator.Strictness(facts, request.Risk);
                // La espera exige menos que la salida: pedir lo mismo alejaria la vuelta.
                relax = mode == ReadinessMode.Hold ? 0.85f : 1f;
                // Las horas planificadas de la peticion mandan; el de la actividad solo sirve
                // cuando la peticion no lo fija.
                planned = request.PlannedSeconds > 0f && !float.IsNaN(request.PlannedSeconds)
                    && !float.IsInfinity(request.PlannedSeconds) ? request.PlannedSeconds : profile.PlannedSeconds;
            }

            /// <summary>
            /// Redondea una cantidad exigida: al empezar, hacia arriba; en la espera,
            /// relajada y hacia abajo.
            /// </summary>
            int Units(float value)
            {
                // In Hold the value is relaxed inside this method, so callers pass the unrelaxed
                // amount. Start: Ceiling(3 - 0.0001) = 3, and the epsilon keeps a float such as
                // 2.00005 at 2. Hold: Floor(3 * 0.85 + 0.0001) = 2, so the wait asks for one unit
                // fewer.
                return mode == ReadinessMode.Hold
                    ? (int)Math.Floor(value * relax + 0.0001f)
                    : (int)Math.Ceiling(value - 0.0001f);
            }

            /// <summary>
            /// Invariant culture keeps reason text the same on every locale: 12.345 prints "12.3"
            /// and 4 prints "4". Pct rounds, so 0.456 prints "46%".
            /// </summary>
            static string N(float x) { return x.ToString("0.#", CultureInfo.InvariantCulture); }
            static string Pct(float x) { return ((int)Math.Round(x * 100f)).ToString(CultureInfo.InvariantCulture) + "%"; }

            ReadinessGap Add(ReadinessNeed need, ReadinessSeverity severity, ReadinessRemedy remedy, int priority,
                float have, float want, string reason, string item = "")
            {
                // Add returns the gap so callers can set Seconds on it. Reasons are cut to 159
                // characters plus an ellipsis, 160 in all.
                ReadinessGap g = new ReadinessGap
                {
                    Need = need, Severity = severity, Remedy = remedy, Priority = priority,
                    Have = have, Want = want, Item = item,
                    Reason = reason.Length <= 160 ? reason : reason.Substring(0, 159) + "…"
                };
                v.Gaps.Add(g);
                return g;
            }

            internal void Execute()
            {
                // A dead body gets a single gap and no other check runs.
                if (f.Dead)
                {
                    Add(ReadinessNeed.Alive, ReadinessSeverity.Mandatory, ReadinessRemedy.None, PAlive, 0f, 1f, "the body is dead", "");
                    return;
                }
                string why;
                // Unconfirmed facts give a single mandatory Knowledge gap with no remedy, and
                // evaluation stops.
                if (!f.Valid(out why))
                {
                    Add(ReadinessNeed.Knowledge, ReadinessSeverity.Mandatory, ReadinessRemedy.None, PKnowledge, 0f, 1f,
                        "own state not confirmed (" + why + ")", "state");
                    return;
                }
                Deaths();
                Danger();
                Daylight();
                Weather();
                Vitals();
                // Threats are resolved before the armor, weapon and ranged checks, which all read
                // them. Call order does not set output order; the final sort does.
                List<ReadinessThreat> threats = ResolveThreats();
                // La ficha del jefe se resuelve antes de comida y pociones: ambas la usan.
                ResolveBossKit(threats);
                Food();
                Potions();
                Durability();
                // Bootstrap runs skip the armor, weapon and ranged checks entirely.
                if (!r.Bootstrap)
                {
                    Armor(threats);
                    Weapon(threats);
                    Ranged(threats);
                }
                Tools();
                Capacity();
                Home();
                Knowledge(threats);
            }

            List<ReadinessThreat> ResolveThreats()
            {
                // Threats are resolved only when the profile has a combat threshold. Otherwise the
                // list stays empty and the combat checks return early.
                List<ReadinessThreat> threats = p.MinHitsToDie > 0f || p.MaxKillHits > 0f || p.MaxArrows > 0
                    ? ReadinessThreats.Resolve(r, f, p, kb)
                    : new List<ReadinessThreat>();
                v.Threats.AddRange(threats);
                return threats;
            }

            /// <summary>
            /// Identifica al jefe y abre su ficha. Solo cuando la actividad es una pelea contra
            /// un jefe y la fuente sabe de fichas. Sin ficha la pelea se evalua contra los
            /// umbrales genericos.
            /// </summary>
            void ResolveBossKit(List<ReadinessThreat> threats)
            {
                if (p.Activity != ReadinessActivity.BossFight) return;
                IReadinessBossKnowledge bosses = kb as IReadinessBossKnowledge;
                if (bosses == null) return;
                foreach (ReadinessThreat t in threats)
                {
                    // Only the first boss threat that does not come from the Default source is
                    // looked up. The method returns after it whether or not a kit was found, so
                    // later boss threats are never tried.
                    if (t == null || !t.Boss || t.Source == ReadinessThreatSource.Default) continue;
                    ReadinessBossKit found;
                    if (bosses.TryGetBossKit(t.Id, f.DefeatedKeys, out found) && found != null)
                    {
                        kit = found;
                        bossThreat = t;
                    }
                    return;
                }
            }

            /// <summary>
            /// El mejor daño que el personaje tiene hoy: su arma de cuerpo a cuerpo y, si
            /// lleva saetas y el motor dispara, su arco.
            /// </summary>
            float BestDamage()
            {
                // Damage that is non-finite or not positive falls back to the typical damage of
                // the tier. The bow counts only with arrows and engine support.
                float melee = f.Finite(f.WeaponDamage) && f.WeaponDamage > 0f
                    ? f.WeaponDamage
                    : ReadinessTiers.WeaponDamageTypical(f.WeaponTier);
                float ranged = f.BowTier > 0 && f.Arrows > 0 && f.CombatBowSupported
                    ? (f.Finite(f.BowDamage) && f.BowDamage > 0f ? f.BowDamage : ReadinessTiers.WeaponDamageTypical(f.BowTier))
                    : 0f;
                return Math.Max(melee, ranged);
            }

            /// <summary>
            /// Cuanto dura la pelea contra el jefe, en segundos: su vida entre el daño por
            /// segundo que el arma de hoy conseguira. Techo de 2400 s (cuarenta minutos).
            /// </summary>
            float BossFightSeconds()
            {
                if (kit == null) return 0f;
                // Counted damage per second is best * 0.6 / 1.5 * 0.5, that is a fifth of the best
                // damage. For example, 50 damage gives 10 per second, and a boss with 3000 HP
                // lasts 300 s.
                float heat = BestDamage() * WeaponSkillFactor / 1.5f * 0.5f;
                // The negated comparisons also catch NaN, so a missing damage value or kit health
                // gives the 2400 s ceiling rather than a NaN.
                if (!(heat > 0f) || !(kit.Health > 0f)) return 2400f;
                return Math.Min(2400f, kit.Health / heat);
            }

            /// <summary>
            /// Las meads de curacion que cubren el drenaje de vida durante la pelea: lo que el
            /// jefe le arranca, menos lo que la vida proyectada y la regeneracion le dan.
            /// Cada 75 de resto es una mead, con un maximo de seis. Cero sin ficha de jefe o
            /// si el saldo no es positivo.
            /// </summary>
            int SustainMeads()
            {
                if (kit == null || bossThreat == null) return 0;
                HashSet<string> resisted = ReadinessBossSurvival.Resisted(f, kit);
                float fight = BossFightSeconds();
                // Only half of the landed damage over the fight counts as drained. The remainder
                // is set against 65 % of the projected max health plus regeneration over the same
                // seconds.
                float drained = ReadinessBossSurvival.LandedPerSecond(kit, resisted, f.ArmorValue, bossThreat.Hit) * fight * 0.5f;
                float projected = ReadinessBossSurvival.ProjectedMaxHealth(f);
                if (float.IsNaN(projected)) projected = 0f;
                float gained = projected * 0.65f
                    + ReadinessBossSurvival.RegenPerSecond(f) * fight;
                float rest = drained - gained;
                if (!(rest > 0f) || float.IsInfinity(rest)) return 0;
                // Example: if 160 HP is left uncovered, Ceiling(160 / 75) = 3 meads. The result
                // never exceeds 6.
                return (int)Math.Min(6d, Math.Ceiling(rest / 75f));
            }

            /// <summary>
            /// Si una vida y una coraza dadas aguantan los golpes que la pelea exige: contra el
            /// peor golpe tras las resistencias y, si hay suelo de ejecutores, tambien contra el
            /// golpe sin resistencias.
            /// </summary>
            bool BossSurvives(float health, float armor, float resistedHit, float rawHit, float need, float floor)
            {
                // The 0.001 tolerance keeps a value that rounds to the floor from failing. The
                // unresisted hit is tested only when a positive executor floor is given.
                if (ReadinessThreats.HitsToDie(resistedHit, health, armor) + 0.001f < need) return false;
                return floor <= 0f || ReadinessThreats.HitsToDie(rawHit, health, armor) >= floor;
            }

            /// <summary>
            /// La coraza que exige una pelea contra un jefe. Si la vida y la coraza de hoy
            /// aguantan, solo se avisa de la coraza de la tier abierta; si la vida del tope
            /// bastaria, se pide comer; si no, se pide la coraza necesaria.
            /// </summary>
            void BossArmor(float maxHealth)
            {
                ReadinessBossKit gear = kit;
                ReadinessThreat boss = bossThreat;
                HashSet<string> resisted = ReadinessBossSurvival.Resisted(f, gear);
                float counted = ReadinessBossSurvival.WorstHit(gear, resisted, boss.Hit);
                float raw = boss.Hit;
                // This uses the one-argument Strictness, so campaign risk does not raise the boss
                // floor; deaths and safety level still do.
                float floor = p.MinHitsToDie * ReadinessEvaluator.Strictness(f) * relax;
                // Si los ejecutores no cuentan las resistencias, el golpe sin resistir pide
                // su propio suelo de golpes.
                float executorFloor = ReadinessBossSurvival.ExecutorCountsResists ? 0f : 2.5f;
                List<string> resistedNames = new List<string>(resisted);
                // The HashSet order is not defined, so names are sorted ordinally to keep the
                // reason text stable.
                resistedNames.Sort(StringComparer.Ordinal);
                string anchor = resisted.Count == 0 ? "" : " after " + string.Join("+", resistedNames.ToArray()) + " resist";
                // When today's max health and armor already survive, the only gap is a Useful
                // hint. It appears when armor is below 95 % of the kit armor, so a kit armor of 40
                // warns below 38.
                if (BossSurvives(maxHealth, f.ArmorValue, counted, raw, floor, executorFloor))
                {
                    // Lo que ya la protege basta: solo se avisa de la coraza de la tier abierta.
                    if (gear.KitArmor > 0f && f.ArmorValue + 0.001f < gear.KitArmor * 0.95f)
                        Add(ReadinessNeed.Armor, ReadinessSeverity.Useful, ReadinessRemedy.Obtain, PArmor,
                            f.ArmorValue, gear.KitArmor, "the gear tier " + gear.OpenTier
                            + " is open: its armor is " + N(gear.KitArmor), boss.Id);
                    return;
                }
                // Dos sostenes: subir la vida comiendo, si con ella aguanta; o la coraza
                // necesaria con la mejor vida posible.
                float burden = Math.Max(floor * CombatThreatEstimator.ArmorReduced(counted, f.ArmorValue),
                    executorFloor * CombatThreatEstimator.ArmorReduced(raw, f.ArmorValue));
                // Without an executor floor, the unresisted term is infinity and drops out of the
                // minimum.
                float reachable = Math.Min(ReadinessThreats.HitsToDie(counted, maxHealth, f.ArmorValue),
                    executorFloor > 0f ? ReadinessThreats.HitsToDie(raw, maxHealth, f.ArmorValue) : float.PositiveInfinity);
                string bossReason = boss.Id + " hit " + N(counted) + anchor
                    + (executorFloor > 0f && raw > counted + 0.001f ? " (raw " + N(raw) + ")" : "")
                    + ": " + N(reachable) + " hits < " + N(floor)
                    + (executorFloor > 0f ? "/" + N(executorFloor) + " (executors)" : "");
                float healthMax = ReadinessBossSurvival.ProjectedMaxHealth(f);
                // Eating is proposed only when projected max health is known, is above today's
                // value, and would survive both floors. Otherwise the armor branch is used.
                if (!float.IsNaN(healthMax) && healthMax > maxHealth + 0.001f
                    && BossSurvives(healthMax, f.ArmorValue, counted, raw, floor, executorFloor))
                {
                    // Con la vida del tope aguanta: se pide comer. Si no se le permite comer
                    // solo, se pregunta al jugador.
                    if (!f.EatingPermitted)
                    {
                        // This path adds at most one Permission gap. It returns without adding an
                        // armor gap, so the permission gap stands in for the shortfall.
                        if (!v.Has(ReadinessNeed.Permission))
                            Add(ReadinessNeed.Permission, ReadinessSeverity.Mandatory, ReadinessRemedy.Ask, PFoodActive,
                                0f, 1f, "I may not eat my own food, and " + boss.Id
                                + " needs the full bar: allow automatic eating", "eat");
                        return;
                    }
                    // Have clamps an unknown (negative) active food count to 0 against a want of
                    // 3.
                    Add(ReadinessNeed.FoodActive, p.ArmorSeverity, ReadinessRemedy.Eat, PFoodActive,
                        Math.Max(0, f.ActiveFoods), 3f, bossReason
                        + "; eat: HP " + N(maxHealth) + " -> " + N(healthMax)
                        + " (needs " + N(burden) + ")", boss.Id);
                }
                else
                {
                    // La coraza se calcula con la mejor vida disponible.
                    float healthChosen = healthMax;
                    // Armor is sized for the better of today's max health and the projected one,
                    // or today's if the projection is NaN.
                    if (float.IsNaN(healthChosen)) healthChosen = maxHealth;
                    else healthChosen = Math.Max(maxHealth, healthChosen);
                    float need = Math.Max(ReadinessThreats.RequiredArmor(counted, healthChosen, floor),
                        executorFloor > 0f ? ReadinessThreats.RequiredArmor(raw, healthChosen, executorFloor) : 0f);
                    // Si la coraza necesaria no esta al alcance de la tier abierta, se pregunta.
                    bool reachableNow = !float.IsInfinity(need)
                        && need <= Math.Max(gear.ReachableArmor, f.ArmorValue) + 0.001f;
                    string numbers = "; armor " + N(f.ArmorValue) + " -> "
                        + (float.IsInfinity(need) ? "unreachable" : N(need))
                        + " or HP " + N(burden)
                        + (reachableNow ? "" : "; tier " + gear.OpenTier + " max " + N(gear.ReachableArmor) + ": too strong for now");
                    // Want is capped at 400. When no armor is enough, Want becomes the larger of
                    // double the current armor and 400, so an armor of 250 reports 500.
                    Add(ReadinessNeed.Armor, p.ArmorSeverity, reachableNow ? ReadinessRemedy.Obtain : ReadinessRemedy.Ask,
                        PArmor, f.ArmorValue, float.IsInfinity(need)
                            ? Math.Max(f.ArmorValue * 2f, 400f)
                            : Math.Min(need, 400f),
                        bossReason + numbers, boss.Id);
                }
            }

            /// <summary>
            /// El arma que exige una pelea contra un jefe: nada si el daño de hoy ya llega al
            /// liston de la ficha; por debajo del suelo es carencia con la severidad del perfil
            /// y, entre suelo y liston, solo utilidad.
            /// </summary>
            void BossWeapon(float best, int tier)
            {
                ReadinessBossKit gear = kit;
                ReadinessThreat boss = bossThreat;
                if (!(gear.Health > 0f)) return;
                // The weapon bar is boss HP over (MaxKillHits * 0.6). For example, 3000 HP with
                // MaxKillHits 50 needs 100 damage. Weapon only calls this when MaxKillHits > 0.
                float want = gear.Health / (p.MaxKillHits * WeaponSkillFactor);
                // A kit weapon value can only lower this bar, never raise it.
                float wanted = Math.Min(want, gear.KitWeapon > 0f ? gear.KitWeapon : want);
                // A 95 % tolerance and the relax factor apply. A bar of 100 passes at 95 when
                // starting and at 80.75 while holding.
                if (best + 0.001f >= wanted * 0.95f * relax) return;
                // El suelo de la ficha, nunca por encima del liston.
                float floor = Math.Min(gear.FloorWeapon > 0f ? gear.FloorWeapon : wanted, wanted);
                ReadinessSeverity severity = best + 0.001f < floor * 0.95f * relax
                    ? p.WeaponSeverity : ReadinessSeverity.Useful;
                int suggested = Math.Max(1, ReadinessTiers.WeaponTier(
                    severity == ReadinessSeverity.Useful ? wanted : floor));
                string numbers = best <= 0f ? "no usable weapon"
                    : N(gear.Health / (best * WeaponSkillFactor)) + " hits to kill";
                // Have and Want here are weapon tiers, not damage numbers.
                Add(ReadinessNeed.Weapon, severity, ReadinessRemedy.Obtain, PWeapon,
                    tier, suggested, boss.Id + " has " + N(gear.Health) + " HP: " + numbers + "; damage "
                    + N(best) + " < " + N(severity == ReadinessSeverity.Useful ? wanted : floor)
                    + " (gear tier " + gear.OpenTier + " is open)", boss.Id);
            }

            void Deaths()
            {
                // This fires from the third death on and uses the literal priority 1, the same
                // value as PDeath.
                if (f.DeathCount >= 3)
                    Add(ReadinessNeed.RepeatedDeath, ReadinessSeverity.Mandatory, ReadinessRemedy.Ask, 1, f.DeathCount, 2f,
                        "died " + f.DeathCount + " times in this campaign: the plan must change, ask the player", "");

            }

            void Danger()
            {
                // Danger reuses the CombatSkill need as a flag, with Have 1 and Want 0. It has no
                // remedy, so it blocks until the danger ends.
                if (f.ThreatNear || f.Hazard || f.InCombat)
                    Add(ReadinessNeed.CombatSkill, ReadinessSeverity.Mandatory, ReadinessRemedy.None, PDanger, 1f, 0f,
                        f.InCombat ? "in combat" : f.Hazard ? "fire, smoke or poison near" : "a threat is near", "");
            }

            void Daylight()
            {
                if (p.NightSeverity == ReadinessSeverity.None && p.MinDaylightSeconds <= 0f) return;
                // A NaN day length, or one under 60 s, falls back to an 1800 s day.
                float day = float.IsNaN(f.DayLengthSeconds) || f.DayLengthSeconds < 60f
                    ? 1800f : f.DayLengthSeconds;
                RoutineDayPhase phase = DailyRoutineRules.ClassifyDay(f.DayFraction, f.TimeSkipping);
                bool night = phase == RoutineDayPhase.Night || (phase == RoutineDayPhase.Unknown && f.IsNight);
                // With the phase unknown, IsNight decides. If it says day, no daylight gap is
                // added, only a Useful hint when night is Mandatory for the profile.
                if (phase == RoutineDayPhase.Unknown && !f.IsNight)
                {
                    if (p.NightSeverity == ReadinessSeverity.Mandatory)
                        Add(ReadinessNeed.Knowledge, ReadinessSeverity.Useful, ReadinessRemedy.None, PKnowledge, 0f, 1f,
                            "time of day not confirmed", "time");
                    return;
                }
                // Luz que queda hasta la puesta (0.72 del dia); de noche no queda ninguna.
                float remaining;
                if (night)
                {
                    remaining = 0f;
                }
                else
                {
                    // Example: fraction 0.6 in an 1800 s day leaves 0.12 * 1800 = 216 s before
                    // dusk.
                    float left = (0.72f - f.DayFraction) * day;
                    remaining = Math.Max(0f, left);
                }
                // The light needed is the smaller of the planned time and the profile minimum,
                // plus 120 s, then relaxed. Planned 600 s with a minimum of 900 s needs 720 s, or
                // 612 s while holding.
                float needed = (Math.Min(planned, p.MinDaylightSeconds) + 120f) * relax;
                if (!night && remaining >= needed) return;
                // The shortfall is still computed when the profile has only a daylight minimum.
                // Without a night severity it never becomes a gap.
                if (p.NightSeverity == ReadinessSeverity.None) return;
                float wait = SecondsToDawn(f.DayFraction, day);
                string reason = night
                    ? "night: " + N(wait) + " s until dawn"
                    : "only " + N(remaining) + " s of daylight left, need " + N(needed);
                ReadinessGap g = Add(ReadinessNeed.Daylight, p.NightSeverity, ReadinessRemedy.WaitDaylight, PDaylight,
                    remaining, needed, reason, "");
                // The wait is always seconds until dawn, even for a daytime shortfall, because
                // setting out then means waiting through the night.
                g.Seconds = wait;
            }

            /// <summary>
            /// Segundos hasta el amanecer (0.28 del dia). Sin fraccion valida, el tiempo de
            /// la puesta al amanecer.
            /// </summary>
            internal static float SecondsToDawn(float fraction, float dayLength)
            {
                // With no usable fraction, the result is the span from dusk at 0.72 to dawn at
                // 0.28 of the next day. That is 0.56 of the day length.
                if (float.IsNaN(fraction) || float.IsInfinity(fraction)) return dayLength * 0.55999994f;
                // A fraction at or past 1 is wrapped once, so 1.1 counts as 0.1.
                float dayFraction = fraction >= 1f ? fraction - 1f : fraction;
                // Examples with an 1800 s day: fraction 0.1 is 0.18 * 1800 = 324 s before dawn,
                // and 0.9 is 0.38 * 1800 = 684 s.
                return (dayFraction < 0.28f ? 0.28f - dayFraction : 1f - dayFraction + 0.28f) * dayLength;
            }

            void Weather()
            {
                if (!f.WeatherKnown)
                {
                    if (p.StormSeverity == ReadinessSeverity.Mandatory)
                        Add(ReadinessNeed.Knowledge, ReadinessSeverity.Useful, ReadinessRemedy.None, PKnowledge,
                            0f, 1f, "local weather not confirmed", "weather");
                    return;
                }
                // Storm and rain or snow exclude each other. A storm under a profile with no storm
                // severity adds no weather gap, even when rain has a severity.
                if (f.Weather == CampaignWeather.Storm && p.StormSeverity != ReadinessSeverity.None)
                    Add(ReadinessNeed.Weather, p.StormSeverity, ReadinessRemedy.WaitWeather, PWeather,
                        1f, 0f, "a storm: wait until it passes", "").Seconds = WeatherWaitSeconds;
                else if ((f.Weather == CampaignWeather.Rain || f.Weather == CampaignWeather.Snow) && p.RainSeverity != ReadinessSeverity.None)
                    Add(ReadinessNeed.Rain, p.RainSeverity, ReadinessRemedy.WaitWeather, PWeather,
                        1f, 0f, f.Weather == CampaignWeather.Snow ? "snowfall" : "rain", "").Seconds = WeatherWaitSeconds;
                // Cold is checked apart from precipitation and can be added alongside it. With the
                // weather unknown it is not checked at all.
                if (f.Freezing && p.ColdSeverity != ReadinessSeverity.None)
                    Add(ReadinessNeed.Cold, p.ColdSeverity, ReadinessRemedy.WaitWeather, PCold,
                        1f, 0f, "freezing: needs warmth and shelter first", "").Seconds = WeatherWaitSeconds;
            }

            void Vitals()
            {
                // El mayor de perfil y de peticion, endurecido por la exigencia. Tope 1.0:
                // la vida llena nunca se exige con margen.
                float healthLine = Math.Min(1f, Math.Max(p.MinHealth, r.MinHealth) * strict) * relax;
                // The line is capped at 1 before relaxing, so while holding no vitals line exceeds
                // 0.85. Example: 0.7 * 1.3 = 0.91.
                float staminaLine = Math.Min(1f, Math.Max(p.MinStamina, r.MinStamina) * strict) * relax;
                // A request stricter than the profile makes the gap Mandatory whatever the profile
                // severity.
                ReadinessSeverity healthSeverity = r.MinHealth > p.MinHealth ? ReadinessSeverity.Mandatory : p.VitalsSeverity;
                ReadinessSeverity staminaSeverity = r.MinStamina > p.MinStamina ? ReadinessSeverity.Mandatory : p.VitalsSeverity;
                // Eat is offered only with food, permission to eat, a usable healing food and
                // fewer than 3 active foods. Otherwise the remedy is Rest.
                if (f.HealthRatio + 0.0001f < healthLine)
                    Add(ReadinessNeed.Health, healthSeverity, (f.FoodUnits > 0 && f.EatingPermitted && HasHealingFood() && f.ActiveFoods < 3)
                        ? ReadinessRemedy.Eat : ReadinessRemedy.Rest, PHealth,
                        f.HealthRatio, healthLine, "HP " + Pct(f.HealthRatio) + " < " + Pct(healthLine), "");
                if (f.StaminaRatio + 0.0001f < staminaLine)
                    Add(ReadinessNeed.Stamina, staminaSeverity, ReadinessRemedy.Rest, PStamina,
                        f.StaminaRatio, staminaLine, "stamina " + Pct(f.StaminaRatio) + " < " + Pct(staminaLine), "");
            }

            bool HasHealingFood()
            {
                foreach (ReadinessFood food in f.Foods)
                    if (food != null && food.Units > 0 && !food.Protected && food.Regen > 0f) return true;
                return false;
            }

            void Food()
            {
                int have = f.FoodUnits;
                // Sin conteo exacto de comidas activas solo se exige una.
                int wantActive = f.ActiveFoodsExact ? p.MinActiveFoods : Math.Min(1, p.MinActiveFoods);
                // Example for a profile that wants 3 active foods: 3 are needed when starting and
                // 2 while holding.
                int wantActiveUnits = Units(wantActive);
                // A negative ActiveFoods means the count is unknown, and then no active-food gap
                // is added.
                if (wantActiveUnits > 0 && f.ActiveFoods >= 0 && f.ActiveFoods < wantActiveUnits)
                {
                    bool someFood = have > 0;
                    // Sin permiso para comer solo, se pregunta al jugador.
                    if (someFood && !f.EatingPermitted)
                        Add(ReadinessNeed.Permission, p.ActiveFoodsSeverity == ReadinessSeverity.Mandatory ? ReadinessSeverity.Mandatory : ReadinessSeverity.Useful,
                            ReadinessRemedy.Ask, PFoodActive, 0f, 1f,
                            "I may not eat my own food: allow automatic eating", "eat");
                    else
                        Add(ReadinessNeed.FoodActive, p.ActiveFoodsSeverity, someFood ? ReadinessRemedy.Eat : ReadinessRemedy.Obtain, PFoodActive,
                            f.ActiveFoods, wantActiveUnits, "active food " + f.ActiveFoods + " < " + wantActiveUnits
                            + (someFood ? "" : " and none to eat"), "");
                }
                // Max health and max stamina floors are relaxed but not scaled by strictness.
                if (p.MinMaxHealth > 0f && f.Finite(f.MaxHealth) && f.MaxHealth + 0.001f < p.MinMaxHealth * relax)
                    Add(ReadinessNeed.MaxHealth, p.MaxStatSeverity, have > 0 && f.EatingPermitted ? ReadinessRemedy.Eat : ReadinessRemedy.Obtain,
                        PMaxStat, f.MaxHealth, p.MinMaxHealth * relax, "max HP " + N(f.MaxHealth) + " < " + N(p.MinMaxHealth * relax), "");
                if (p.MinMaxStamina > 0f && f.Finite(f.MaxStamina) && f.MaxStamina + 0.001f < p.MinMaxStamina * relax)
                    Add(ReadinessNeed.MaxStamina, p.MaxStatSeverity, have > 0 && f.EatingPermitted ? ReadinessRemedy.Eat : ReadinessRemedy.Obtain,
                        PMaxStat, f.MaxStamina, p.MinMaxStamina * relax, "max stamina " + N(f.MaxStamina) + " < " + N(p.MinMaxStamina * relax), "");

                // Lo que la comida que lleva cubre, por unidad, y lo que le queda a la activa.
                float foodBurn = f.FoodBurnSecondsCarried;
                // When the carried burn time is unknown, each unit counts as 600 s.
                float perFood = have > 0 && f.Finite(foodBurn) && foodBurn > 0f
                    ? foodBurn / have : 600f;
                float runwayLeft = f.Finite(f.ActiveFoodSecondsLeft)
                    ? Math.Max(0f, f.ActiveFoodSecondsLeft) : 0f;
                // Contra un jefe con ficha manda la mayor de la duracion planificada y la de
                // la pelea.
                float horizon = kit != null ? Math.Max(planned, BossFightSeconds()) : planned;
                // Example: planned 1800 s, coverage 1.5 and 300 s left on active food need 2400 s
                // of carried food.
                float needed = Math.Max(0f, horizon * p.FoodCoverage - runwayLeft);
                // El suelo es el mayor de perfil y peticion; el techo, el maximo del perfil.
                int minUnits = Math.Max(p.MinFoodUnits, r.MinFoodUnits);
                // The divisor is at least 60 s per unit, and the count is capped at 1000. With 600
                // s per unit, 2400 s needs 4 units.
                int need2 = needed <= 0f ? 0
                    : (int)Math.Min(1000d, Math.Ceiling(needed / Math.Max(60f, perFood)));
                int maxUnits = Math.Max(Math.Max(p.MaxFoodUnits, minUnits), 0);
                // The target is clamped between the floor and the ceiling, then scaled by
                // strictness and rounded by Units, then clamped again. Example: floor 2, ceiling
                // 10, need 4, strict 1.3 gives 5.2, which becomes 6 when starting and Floor(4.42)
                // = 4 while holding.
                int target = Math.Min(maxUnits, Math.Max(minUnits, need2));
                // La exigencia dilata las existencias pedidas.
                target = Units(target * strict);
                target = Math.Min(Math.Max(target, 0), Math.Max(maxUnits, minUnits));
                // An explicit request minimum that is not met makes the stock gap Mandatory.
                ReadinessSeverity stockSeverity = r.MinFoodUnits > 0 && have < r.MinFoodUnits
                    ? ReadinessSeverity.Mandatory : p.FoodStockSeverity;
                // The burn-time gap is checked only when the unit count is enough. It also needs
                // the profile ceiling to allow more units than are carried.
                if (target > 0 && have < target)
                    Add(ReadinessNeed.FoodStock, stockSeverity, ReadinessRemedy.Obtain, PFoodStock, have, target,
                        "food " + have + " < " + target + " units", "");
                // Con unidades suficientes, que ademas cubran el tiempo necesario.
                else if (target > 0 && f.Finite(foodBurn) && f.Finite(needed) && needed > 0f
                         && foodBurn + 0.001f < needed * relax && maxUnits > have)
                    Add(ReadinessNeed.FoodBurn, stockSeverity, ReadinessRemedy.Obtain, PFoodStock, foodBurn, needed * relax,
                        "food covers " + N(foodBurn) + " s of " + N(needed * relax) + " s", "");
            }

            void Potions()
            {
                // No potion gap is added when the profile wants none or the world has no healing
                // potions.
                if (p.MinHealthPotions <= 0 || !f.HealthPotionsExist) return;
                // Contra un jefe, las meads que la pelea reclama sustituyen al minimo del
                // perfil cuando son mas.
                int floor = Units(p.MinHealthPotions);
                // Without a kit SustainMeads is 0, so the profile floor applies. The fight branch
                // is reachable only with a kit, so kit.Id is set there.
                int wantHealth = Units(SustainMeads());
                if (wantHealth > floor)
                {
                    if (f.HealthPotionUnits < wantHealth)
                        Add(ReadinessNeed.HealingPotion, p.PotionSeverity, ReadinessRemedy.Obtain,
                            PPotion, f.HealthPotionUnits, wantHealth, "healing meads " + f.HealthPotionUnits
                            + " < " + wantHealth + " for the expected fight against " + kit.Id, "health");
                    return;
                }
                if (f.HealthPotionUnits < floor)
                    Add(ReadinessNeed.HealingPotion, p.PotionSeverity, ReadinessRemedy.Obtain,
                        PPotion, f.HealthPotionUnits, floor, "no healing potion", "health");
            }

            void Durability()
            {
                if (f.EquipmentBroken)
                {
                    // A broken item is only Useful under the default activity and Mandatory for
                    // every other one.
                    ReadinessSeverity sevR = p.Activity == default(ReadinessActivity)
                        ? ReadinessSeverity.Useful : ReadinessSeverity.Mandatory;
                    Add(ReadinessNeed.Repair, sevR, ReadinessRemedy.Repair, PRepair, 0f, 1f,
                        "a worn item is broken (durability 0)", "");
                    return;
                }
                // El minimo de durabilidad que el perfil exige del equipo puesto.
                float minDurability = p.MinDurability * relax;
                if (minDurability > 0f && f.WorstDurability + 0.0001f < minDurability)
                    Add(ReadinessNeed.Repair, p.DurabilitySeverity, ReadinessRemedy.Repair, PRepair, f.WorstDurability,
                        minDurability, "worst gear " + Pct(f.WorstDurability) + " < " + Pct(minDurability), "");
            }

            void Armor(List<ReadinessThreat> threats)
            {
                int have = f.ArmorPieces;
                int want = Math.Max(p.MinArmorPieces, 0);
                // Contra un jefe de la primera tier las piezas que faltan son solo utiles.
                ReadinessSeverity severity = kit != null && kit.OpenTier <= 0
                    && p.ArmorPiecesSeverity == ReadinessSeverity.Mandatory
                    ? ReadinessSeverity.Useful : p.ArmorPiecesSeverity;
                if (want > 0 && have < want)
                    Add(ReadinessNeed.ArmorPieces, severity, ReadinessRemedy.Obtain,
                        PArmorPieces, have, want, "armor pieces " + have + " < " + want, "");
                // El minimo absoluto que fija la peticion.
                float minArmor = Math.Max(0f, r.MinArmor);
                // The request's absolute armor minimum is always Mandatory and is not scaled by
                // strictness or relax.
                if (minArmor > 0f && f.ArmorValue + 0.001f < minArmor)
                    Add(ReadinessNeed.Armor, ReadinessSeverity.Mandatory, ReadinessRemedy.Obtain,
                        PArmor, f.ArmorValue, minArmor, "armor " + N(f.ArmorValue) + " < " + N(minArmor) + " (asked)", "");
                if (p.MinHitsToDie <= 0f || threats.Count == 0) return;
                float maxHealth = f.Finite(f.MaxHealth) && f.MaxHealth > 0f ? f.MaxHealth : float.NaN;
                if (float.IsNaN(maxHealth)) return;
                // With a boss kit, the boss path replaces the generic threat check.
                if (kit != null) { BossArmor(maxHealth); return; }
                float floor = p.MinHitsToDie * strict * relax;
                ReadinessThreat worst = null;
                float worstHits = float.PositiveInfinity;
                foreach (ReadinessThreat t in threats)
                {
                    // The worst threat is the one that kills in the fewest hits after its hit is
                    // scaled for how many attack at once.
                    float hits = ReadinessThreats.HitsToDie(t.Hit * CombatSurvivalRules.ConcurrentFactor(t.Count), maxHealth, f.ArmorValue);
                    if (hits < worstHits) { worstHits = hits; worst = t; }
                }
                if (worst == null || worstHits + 0.001f >= floor) return;
                float hit = worst.Hit * CombatSurvivalRules.ConcurrentFactor(worst.Count);
                float needArmor = ReadinessThreats.RequiredArmor(hit, maxHealth, floor);
                float needHealth = floor * CombatThreatEstimator.ArmorReduced(hit, f.ArmorValue);
                // A threat guessed from the Default source only yields a Useful gap.
                ReadinessSeverity sev = worst.Source != ReadinessThreatSource.Default ? p.ArmorSeverity : ReadinessSeverity.Useful;
                string reason = worst.Id + " hits " + N(worst.Hit) + (worst.Count > 1 ? " x" + worst.Count : "")
                    + ": " + N(worstHits) + " hits to die < " + N(floor)
                    + "; armor " + N(f.ArmorValue) + " -> "
                    + (float.IsInfinity(needArmor) ? "unreachable" : N(needArmor))
                    + " or max HP " + N(needHealth);
                Add(ReadinessNeed.Armor, sev, ReadinessRemedy.Obtain, PArmor, f.ArmorValue,
                    // Infinito o demasiado alto se capa al cap.
                    float.IsInfinity(needArmor) ? Math.Max(f.ArmorValue * 2f, 400f) :
                        Math.Min(needArmor, 400f), reason, worst.Id);
            }

            void Weapon(List<ReadinessThreat> threats)
            {
                // El mejor daño que el personaje tiene hoy: su arma cuerpo a cuerpo y, si
                // lleva saetas y el motor dispara, su arco.
                float damage = BestDamage();
                float bowDamage = f.BowTier > 0 && f.Arrows > 0 && f.CombatBowSupported
                    ? (f.Finite(f.BowDamage) && f.BowDamage > 0f ? f.BowDamage : ReadinessTiers.WeaponDamageTypical(f.BowTier))
                    : 0f;
                float best = Math.Max(damage, bowDamage);
                // The bow tier counts only when the bow is usable in combat and has arrows.
                int tier = Math.Max(f.WeaponTier, bowDamage > 0f ? f.BowTier : 0);
                if (r.MinWeaponTier > 0 && tier < r.MinWeaponTier)
                    Add(ReadinessNeed.Weapon, ReadinessSeverity.Mandatory, ReadinessRemedy.Obtain, PWeapon,
                        tier, r.MinWeaponTier, "weapon tier " + tier + " < " + r.MinWeaponTier + " (asked)", "");
                if (p.MaxKillHits <= 0f || threats.Count == 0) return;
                if (kit != null) { BossWeapon(best, tier); return; }
                ReadinessThreat worst = null;
                float worstHits = 0f;
                foreach (ReadinessThreat t in threats)
                {
                    if (t.Health <= 0f) continue;
                    // Example: 200 HP against 25 damage needs 200 / 15 = 13.3 hits. Threats with
                    // no health are skipped.
                    float hits = best <= 0f ? float.PositiveInfinity : t.Health / (best * WeaponSkillFactor);
                    if (hits > worstHits || worst == null) { worstHits = hits; worst = t; }
                }
                // The ceiling is raised while holding, so 10 kill hits become about 11.8.
                float ceiling = p.MaxKillHits / relax;
                if (worst == null || worstHits <= ceiling + 0.001f) return;
                float neededDamage = worst.Health / (p.MaxKillHits * WeaponSkillFactor);
                int suggested = Math.Max(1, ReadinessTiers.WeaponTier(neededDamage));
                // Having no usable weapon always takes the profile severity, even against a
                // Default threat.
                ReadinessSeverity sev = best > 0f && worst.Source == ReadinessThreatSource.Default
                    ? ReadinessSeverity.Useful : p.WeaponSeverity;
                string numbers = float.IsInfinity(worstHits) ? "no usable weapon" : N(worstHits) + " hits to kill";
                Add(ReadinessNeed.Weapon, sev, ReadinessRemedy.Obtain, PWeapon, tier, suggested,
                    worst.Id + " has " + N(worst.Health) + " HP: " + numbers + " > " + N(ceiling)
                    + "; need damage " + N(neededDamage) + " (tier " + suggested + ")", worst.Id);
            }

            void Ranged(List<ReadinessThreat> threats)
            {
                // Si el motor no dispara con arco, pedir arco o saetas no soluciona nada.
                if (!f.CombatBowSupported) return;
                // An empty threat list is not treated as all passive.
                bool allPassive = threats.Count > 0;
                foreach (ReadinessThreat t in threats) if (!t.Passive) { allPassive = false; break; }
                if (p.WantsBowAgainstPassive && allPassive && f.BowTier <= 0)
                    Add(ReadinessNeed.Bow, ReadinessSeverity.Useful, ReadinessRemedy.Obtain, PBow, 0f, 1f,
                        "prey that runs away: a bow would help", "");
                int wantArrows = r.MinArrows;
                // Without a bow, only an explicit arrow request can produce a gap.
                if (f.BowTier <= 0)
                {
                    if (wantArrows > 0 && f.Arrows < wantArrows)
                        Add(ReadinessNeed.Ammo, ReadinessSeverity.Mandatory, ReadinessRemedy.Obtain, PAmmo,
                            f.Arrows, wantArrows, "arrows " + f.Arrows + " < " + wantArrows + " (asked)", f.AmmoType);
                    return;
                }
                if (p.MaxArrows <= 0 && wantArrows <= 0) return;
                float bowDamage = f.Finite(f.BowDamage) && f.BowDamage > 0f ? f.BowDamage : ReadinessTiers.WeaponDamageTypical(f.BowTier);
                // With no threats, the larger of the profile and request minimums applies; the
                // result is then scaled by strictness and rounded.
                int needed = threats.Count == 0
                    ? Math.Max(p.MinArrows, wantArrows)
                    : ReadinessRangedFire.ArrowsNeeded(threats, bowDamage * WeaponSkillFactor, p, wantArrows);
                needed = Units(needed * strict);
                ReadinessSeverity sev = wantArrows > 0 && f.Arrows < wantArrows ? ReadinessSeverity.Mandatory : p.AmmoSeverity;
                if (f.Arrows < needed)
                    Add(ReadinessNeed.Ammo, sev, ReadinessRemedy.Obtain, PAmmo, f.Arrows, needed,
                        "arrows " + f.Arrows + " < " + needed, f.AmmoType);
            }

            void Tools()
            {
                string skill = r.ToolSkill;
                int tier = r.ToolTier;
                // Sin habilidad pedida, la herramienta que el conocimiento asocia al objeto.
                string skill2;
                int tier2;
                // The knowledge base is consulted only when the request names no skill, and the
                // higher of the two tiers is kept.
                if (skill.Length == 0 && r.ToolItem.Length > 0 && kb != null
                    && kb.TryGetHarvestTool(r.ToolItem, out skill2, out tier2))
                {
                    skill = skill2;
                    tier = Math.Max(tier, tier2);
                }
                // La mina se cava a pico.
                if (skill.Length == 0 && p.Activity == ReadinessActivity.MiningTrip) skill = "Pickaxes";
                if (skill.Length == 0) return;
                List<ReadinessTool> matching = new List<ReadinessTool>();
                foreach (ReadinessTool t in f.Tools)
                    if (t != null && t.Skill == skill && t.Tier >= tier) matching.Add(t);
                if (matching.Count == 0)
                {
                    if (!f.ToolsKnown) return; // la lectura fallo: no es carencia
                    Add(ReadinessNeed.Tool, p.ToolSeverity, ReadinessRemedy.Obtain, PTool, 0f, tier,
                        "no " + skill + " tool of tier " + tier, skill);
                    return;
                }
                List<ReadinessTool> usable = new List<ReadinessTool>();
                foreach (ReadinessTool t in matching) if (t.Usable) usable.Add(t);
                if (usable.Count == 0)
                {
                    Add(ReadinessNeed.ToolDurability, p.ToolSeverity, ReadinessRemedy.Repair, PTool, 0f, 1f,
                        skill + " tool is broken", skill);
                    return;
                }
                // El de mejor estado: con dos picos, el nuevo manda sobre el gastado.
                usable.Sort(delegate(ReadinessTool a, ReadinessTool b)
                {
                    // Sorted by durability fraction, highest first, then by uses left.
                    return a.Fraction != b.Fraction ? b.Fraction.CompareTo(a.Fraction) : b.UsesLeft.CompareTo(a.UsesLeft);
                });
                ReadinessTool best = usable[0];
                // El minimo de durabilidad y de usos restantes que el perfil reclama de la
                // herramienta.
                float durabilityMin = p.MinToolFraction > 0f ? p.MinToolFraction : 0f;
                float minFraction = durabilityMin * relax;
                float minUses = Math.Max(p.MinToolUses, 0f) * relax;
                // Infinite uses left never fall short, and the uses part is then left out of the
                // reason.
                if (best.Fraction + 0.0001f < minFraction || best.UsesLeft + 0.001f < minUses)
                    Add(ReadinessNeed.Repair, p.ToolSeverity, ReadinessRemedy.Repair, PTool, best.Fraction, minFraction,
                        best.Item + " durability " + Pct(best.Fraction) + (float.IsInfinity(best.UsesLeft) ? "" : ", " + N(best.UsesLeft) + " uses")
                        + " is too low", skill);
            }

        void Capacity()
            {
                // Las ranuras libres que este regreso va a necesitar: el mayor del
                // perfil y de la peticion, igual que en la comida.
                int minSlots = Math.Max(p.MinFreeSlots, r.MinFreeSlots);
                int wantSlots = Units(minSlots);
                // A request stricter than the profile makes the slot gap Mandatory.
                ReadinessSeverity severity = r.MinFreeSlots > p.MinFreeSlots ? ReadinessSeverity.Mandatory : p.CapacitySeverity;
                if (wantSlots > 0 && f.FreeSlots < wantSlots)
                    Add(ReadinessNeed.FreeSlots, severity, ReadinessRemedy.Deposit, PCapacity,
                        f.FreeSlots, wantSlots, "free slots " + f.FreeSlots + " < " + wantSlots, "");
                // The weight ceiling is divided by relax, so 0.75 becomes about 0.88 while
                // holding.
                if (p.MaxWeight > 0f && f.WeightRatio > p.MaxWeight / relax + 0.0001f)
                    Add(ReadinessNeed.Weight, p.CapacitySeverity, ReadinessRemedy.Deposit, 71,
                        f.WeightRatio, p.MaxWeight / relax, "carrying " + Pct(f.WeightRatio) + " of the limit, start with at most "
                        + Pct(p.MaxWeight / relax), "");
            }

            void Home()
            {
                // Sin un punto de regreso conocido no hay dónde volver.
                if (p.HomeSeverity != ReadinessSeverity.None && !f.HomeKnown)
                    Add(ReadinessNeed.Home, p.HomeSeverity, ReadinessRemedy.Ask, PHome, 0f, 1f,
                        "no home / base point to come back to", "");
                // The chest is checked only when home is known, so a missing home never adds a
                // chest gap too.
                if (p.HomeChestSeverity != ReadinessSeverity.None && !f.HomeChestKnown && f.HomeKnown)
                    Add(ReadinessNeed.HomeChest, p.HomeChestSeverity, ReadinessRemedy.Ask, 81, 0f, 1f,
                        "no known chest at home for the loot", "");
            }

            void Knowledge(List<ReadinessThreat> threats)
            {
                // Una amenaza sin ficha se evalua con unos umbrales prudentes: se avisa como
                // utilidad, nunca se bloquea.
                if (threats.Count == 0 || p.MinHitsToDie <= 0f) return;
                bool allDefault = true;
                foreach (ReadinessThreat t in threats)
                    if (t.Source != ReadinessThreatSource.Default) { allDefault = false; break; }
                // This hint is added only for boss fights and dungeons, and only when every threat
                // is a Default guess.
                if (allDefault && (p.Activity == ReadinessActivity.BossFight || p.Activity == ReadinessActivity.Dungeon))
                    Add(ReadinessNeed.Knowledge, ReadinessSeverity.Useful, ReadinessRemedy.None, PKnowledge,
                        0f, 1f, "enemy strength unknown: using a cautious guess", r.Subject);
            }
        }
    }
}
