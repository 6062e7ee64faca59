/*
 * Builds English or Russian player-facing text about the companion's state and a short brief of
 * its journal, learned preferences and gathering-time forecasts. Activity turns an ActivityStatus
 * into one sentence. Build first writes an access line for each of the three sections, then adds
 * each available section's header and capped record lines. It ends with omission counts and a
 * closing disclaimer. The per-record builders return an empty string to reject a record, and
 * CompleteLine then drops it.
 */
using System; using System.Collections.Generic; using System.Globalization; using Altarex.Valheim.LivingCompanion.Core.BedSleep; using Altarex.Valheim.LivingCompanion.Core.Learning; using Altarex.Valheim.LivingCompanion.Core.Places; using Altarex.Valheim.LivingCompanion.Core.Respawn;
namespace Altarex.Valheim.LivingCompanion.Core.Brief {
 /// <summary>
 /// Only the recent, preference and respawn caps are used in this class; the line and total-line
 /// caps are public limits.
 /// </summary>
 public static class CompanionBriefTexts { public const int MaximumLineCharacters=384,MaximumRecentLines=4,MaximumPreferenceLines=3,MaximumRespawnLines=3,MaximumLines=24;
  /// <summary>
  /// A null status gives a placeholder. The sentence comes from the Effective reason, while a Stuck
  /// Reason adds the "Stalled" prefix and turns off the continuing text.
  /// </summary>
  public static string Activity(ActivityStatus status,bool russian){ if(status==null) return Pick(russian,"Текущее состояние ещё не получено.","Current state is not available yet."); bool stuck=status.Reason==ActivityReason.Stuck; string line=ActivityLine(status.Effective,status.Cause,status.Task,status.MayContinueTask&&!stuck,russian); return stuck ? Pick(russian,"Застрял: ","Stalled: ")+line : line;}
  /// <summary>
  /// continuing matters only for StrikeObstructed. Causes refine the wording only for the reasons
  /// that check them.
  /// </summary>
  static string ActivityLine(ActivityReason reason,ActivityCause cause,ActivityTask task,bool continuing,bool ru){switch(reason){
   case ActivityReason.Working: return Work(task,ru); case ActivityReason.FollowingPlayer: return Pick(ru,"Иду за тобой.","Following you."); case ActivityReason.WaitingForCommand: return cause==ActivityCause.WaitSeated? Pick(ru,"Сижу на месте и жду команды.","Sitting at my post, waiting for a command.") : Pick(ru,"Жду команды на месте.","Waiting at my post for a command.");
   case ActivityReason.Guarding: return Pick(ru,"Охраняю место.","Guarding this spot."); case ActivityReason.Retreating: return Pick(ru,"Отступаю.","Retreating.");
   case ActivityReason.Resting: return cause==ActivityCause.RestSeatedAtFire? Pick(ru,"Сижу у костра и отдыхаю.","Sitting by the fire and resting.") : cause==ActivityCause.RestSheltered? Pick(ru,"Отдыхаю в укрытии.","Resting in shelter.") : Pick(ru,"Отдыхаю в безопасном месте.","Resting somewhere safe.");
   case ActivityReason.RecoveringFromCold: return Pick(ru,"Согреваюсь.","Warming up."); case ActivityReason.RecoveringFromWet: return Pick(ru,"Обсыхаю.","Drying off."); case ActivityReason.RecoveringVitals: return Pick(ru,"Восстанавливаю силы.","Recovering.");
   case ActivityReason.PausedForDanger: return Danger(cause,ru);
   case ActivityReason.NoShelterAvailable: return cause==ActivityCause.ShelterPathBlocked? Pick(ru,"Не могу пройти к известному укрытию.","I cannot reach the shelter I know.") : cause==ActivityCause.NoHealingFood? Pick(ru,"Нет доступного укрытия; для восстановления нужна еда.","No shelter is available; I need food to recover.") : Pick(ru,"Не знаю доступного укрытия.","I do not know a shelter I can reach.");
   case ActivityReason.NoPathToTarget: return Pick(ru,"Не удалось найти путь к цели.","I could not find a path to the target.");
   case ActivityReason.NoToolOrToolBroken: return Pick(ru,"Нужный инструмент отсутствует или сломан.","The needed tool is missing or broken.");
   case ActivityReason.InventoryFullOrOverweight: return Pick(ru,"Рюкзак полон или груз слишком тяжёлый.","My pack is full or the load is too heavy.");
   case ActivityReason.NothingFoundInCheckedArea: return Pick(ru,"В проверенной области нужного ресурса не нашёл.","I found no matching resource in the area I checked.");
   case ActivityReason.TaskFinished: return Pick(ru,"Последнее поручение завершено.","The last task is complete.");
   case ActivityReason.WaitingForPlayerAnswer: return Pick(ru,"Жду твоего ответа.","Waiting for your answer.");
   case ActivityReason.ConversationOpen: return Pick(ru,"Разговариваю с тобой; работа на паузе.","Talking with you; work is paused.");
   case ActivityReason.CommanderAway: return Pick(ru,"Не вижу командира рядом.","My commander is not nearby.");
   case ActivityReason.OwnershipLost: return Pick(ru,"Сейчас мной управляет другой игрок: подожди немного.","Another copy of the game controls me right now: wait until control comes back.");
   case ActivityReason.ExecutorNotReady: return Pick(ru,"Ещё не готов к поручениям, подожди немного.","The task executor is not ready yet.");
   // When work may continue, the blocked-strike sentence adds that another approach is being
   // tried.
   case ActivityReason.StrikeObstructed:
    string blocked=cause==ActivityCause.TerrainInLine? Pick(ru,"Удар перекрыт землёй.","Terrain blocks the strike.") : Pick(ru,"Удар не проходит.","The strike is blocked.");
    return continuing ? blocked+Pick(ru," Ищу другой подход."," Looking for another approach.") : blocked;
   // Any reason without its own case gets the unknown-reason sentence.
   default: return Pick(ru,"Текущая причина ещё не известна.","The current reason is not known yet."); }}
  /// <summary>
  /// Tasks without their own case get the generic task sentence.
  /// </summary>
  static string Work(ActivityTask task,bool ru){switch(task){case ActivityTask.Collect:return Pick(ru,"Подбираю вещи по поручению.","Picking up items for the task.");case ActivityTask.Forage:return Pick(ru,"Собираю или добываю ресурсы.","Gathering or harvesting resources.");case ActivityTask.Economy:return Pick(ru,"Занимаюсь хозяйством.","Doing household work.");case ActivityTask.Build:return Pick(ru,"Строю по поручению.","Building for the task.");case ActivityTask.Scout:return Pick(ru,"Осматриваю окрестности.","Scouting the area.");case ActivityTask.GoalLoop:return Pick(ru,"Работаю над целью: добыча и доставка в сундук.","Working on the goal: gather and deliver to the chest.");default:return Pick(ru,"Выполняю поручение.","Working on the task.");}}
  /// <summary>
  /// Causes other than the five listed give a generic danger pause.
  /// </summary>
  static string Danger(ActivityCause cause,bool ru){switch(cause){case ActivityCause.VisibleThreat:return Pick(ru,"Вижу угрозу; работа на паузе.","I see a threat; work is paused.");case ActivityCause.Freezing:return Pick(ru,"Замерзаю; работа на паузе.","Freezing; work is paused.");case ActivityCause.Hazard:return Pick(ru,"Здесь опасно; работа на паузе.","This place is hazardous; work is paused.");case ActivityCause.WaterWithoutFooting:return Pick(ru,"Я в воде без опоры; работа на паузе.","I am in water without footing; work is paused.");case ActivityCause.RecentDamage:return Pick(ru,"Получил урон и нуждаюсь в восстановлении.","I took damage and need to recover.");default:return Pick(ru,"Работа на паузе из-за опасности.","Work is paused because of danger.");}}

  /// <summary>
  /// itemLabel optionally maps item or place keys to display names; see Label.
  /// </summary>
  public static CompanionBriefText Build(CompanionBrief brief,bool russian,Func<string,string> itemLabel=null)
  {
   // The three access lines always come first, whatever each section's availability.
   if(brief==null) throw new ArgumentNullException("brief"); var lines=new List<string>();
   lines.Add(JournalAccess(brief.JournalAvailability,russian)); lines.Add(LearningAccess(brief.LearningAvailability,russian)); lines.Add(RespawnAccess(brief.RespawnAvailability,russian));
   int recent=0,prefs=0,respawns=0; var ids=new List<string>();
   if(brief.JournalAvailability==BriefAvailability.Available)
   {
    lines.Add(Pick(russian,"Последние 10 мин по часам записей:","Last 10 min by record timestamps:"));
    // Only accepted lines count toward the cap, so a rejected record frees its slot for a later
    // one. Ids are collected only for recent facts that are shown.
    foreach(var f in brief.RecentFacts){ if(recent>=MaximumRecentLines) break; string line=RecentLine(f,russian); if(!CompleteLine(line)) continue; lines.Add(line); ids.Add(f.Id); recent++; }
    // The empty note depends on the eligible count, not on how many lines were accepted.
    if(brief.RecentEligible==0) lines.Add(Pick(russian,"За это время нет подходящих подтверждённых записей.","No eligible confirmed-event records in this interval."));
   }
   if(brief.LearningAvailability==BriefAvailability.Available)
   {
    lines.Add(Pick(russian,"Твои предпочтения:","Your preferences:"));
    foreach(var p in brief.Preferences){ if(prefs>=MaximumPreferenceLines) break; string line=PreferenceLine(p,russian,itemLabel); if(!CompleteLine(line)) continue; lines.Add(line); prefs++; }
    if(brief.PreferenceEligible==0) lines.Add(Pick(russian,"Подходящих записей о предпочтениях пока нет.","No eligible preference records yet."));
   }
   if(brief.RespawnAvailability==BriefAvailability.Available)
   {
    lines.Add(Pick(russian,"Сроки сбора (память мира):","Gathering times (world memory):"));
    foreach(var r in brief.Respawns){ if(respawns>=MaximumRespawnLines) break; string line=RespawnLine(r,russian,itemLabel); if(!CompleteLine(line)) continue; lines.Add(line); respawns++; }
    if(brief.RespawnEligible==0) lines.Add(Pick(russian,"Подходящих записей о точках сбора пока нет.","No eligible gathering-source records yet."));
    lines.Add(Pick(russian,"Сведения о местах общие для мира; перед сбором нужен осмотр.","Place records belong to the world; inspect the source before gathering."));
   }
   // Omitted is eligible minus shown, clamped at zero. For example, 7 eligible and 4 shown gives 3
   // omitted. Records rejected by validation count as omitted too.
   int omittedRecent=Math.Max(0,brief.RecentEligible-recent), omittedPreferences=Math.Max(0,brief.PreferenceEligible-prefs), omittedRespawns=Math.Max(0,brief.RespawnEligible-respawns);
   AddOmitted(lines,omittedRecent,russian,"событий","events"); AddOmitted(lines,omittedPreferences,russian,"предпочтений","preferences"); AddOmitted(lines,omittedRespawns,russian,"точек сбора","gathering sources");
   // The advice disclaimer is always the final line.
   lines.Add(Pick(russian,"Предпочтения и прогнозы дают советы; разрешений на действия они не дают.","Preferences and forecasts provide advice; they grant no permission to act."));
   return new CompanionBriefText(lines,ids,recent,prefs,respawns,omittedRecent,omittedPreferences,omittedRespawns);
  }

  /// <summary>
  /// Any availability other than Available or IdentityMismatch gets the generic "unavailable"
  /// wording; the same holds for the next two methods.
  /// </summary>
  static string JournalAccess(BriefAvailability availability,bool ru)=> availability==BriefAvailability.Available ? Pick(ru,"Могу показать записи о последних 10 мин.","I can show records from the last 10 min.") : availability==BriefAvailability.IdentityMismatch ? Pick(ru,"Этот дневник относится к другому напарнику или миру.","This journal belongs to another companion or world.") : Pick(ru,"Дневник сейчас недоступен.","The journal is currently unavailable.");
  static string LearningAccess(BriefAvailability availability,bool ru)=> availability==BriefAvailability.Available ? Pick(ru,"Могу показать записанные предпочтения.","I can show recorded preferences.") : availability==BriefAvailability.IdentityMismatch ? Pick(ru,"Эти предпочтения относятся к другому игроку, напарнику или миру.","These preferences belong to another player, companion or world.") : Pick(ru,"Записи о предпочтениях сейчас недоступны.","Preference records are currently unavailable.");
  static string RespawnAccess(BriefAvailability availability,bool ru)=> availability==BriefAvailability.Available ? Pick(ru,"Могу оценить сроки повторного сбора по памяти мира.","I can estimate gathering times from world memory.") : availability==BriefAvailability.IdentityMismatch ? Pick(ru,"Эти места записаны в другом мире.","These places were recorded in another world.") : Pick(ru,"Данных для прогноза повторного сбора сейчас нет.","Data for gathering-time forecasts is currently unavailable.");
  static string RecentLine(BriefRecentFact fact,bool ru)
  {
   string subject;
   // Categories other than these four give an empty string and are dropped.
   switch(fact.Category){case MemoryCategory.TaskAccepted:subject=Pick(ru,"Приказ принят","Command accepted");break;case MemoryCategory.WorkConfirmed:subject=Pick(ru,"Работа подтверждена","Work confirmed");break;case MemoryCategory.RouteFailure:subject=Pick(ru,"Записана неудача пути","Route failure recorded");break;case MemoryCategory.SocialEvent:subject=Pick(ru,"Событие подтверждено","Event confirmed");break;default:return "";}
   // Only verified game results aged 0 to 6,000,000,000 ticks are kept. At 10,000,000 ticks per
   // second, as Age uses, that is 600 s, matching the 10-minute header.
   if(fact.Proof!=BriefProof.VerifiedGameResult || fact.AgeUtcTicks<0|| fact.AgeUtcTicks>6000000000L) return ""; return Age(fact.AgeUtcTicks,ru)+" — "+subject+": «"+fact.Value+"»";
  }
  static string PreferenceLine(BriefPreference p,bool ru,Func<string,string> itemLabel)
  {
   string subject,value;
   // A positive value means prefer, a negative one avoid. RestMinute is shown as hours and
   // minutes, so 450 becomes "07:30". Follow distance is shown as whole metres.
   switch(p.Topic){case LearningTopic.ResourceChoice:case LearningTopic.PlaceChoice:string noun=p.Topic==LearningTopic.ResourceChoice?Pick(ru,"Ресурс","Resource"):Pick(ru,"Место","Place");string direction=p.Value>0?Pick(ru,"предпочитать","prefer"):(p.Value<0?Pick(ru,"избегать","avoid"):Pick(ru,"выбор не определён","no settled choice"));subject=noun+" «"+Label(p.Key,itemLabel)+"»: "+direction;break;case LearningTopic.RestMinute:subject=Pick(ru,"Время отдыха: ","Rest time: ")+I(p.Value/60).PadLeft(2,'0')+":"+I(p.Value%60).PadLeft(2,'0');break;case LearningTopic.FollowDistance:subject=Pick(ru,"Дистанция следования: ","Follow distance: ")+I(p.Value)+Pick(ru," м"," m");break;default:return "";}
   string proof=p.Proof==BriefProof.PlayerCorrection?Pick(ru,"Твоё уточнение","Your correction"):p.Proof==BriefProof.ObservedPlayerBehaviour?Pick(ru,"По твоим решениям","From your decisions"):"";
   // Records with an unrecognized proof, any record that grants permission, and negative ages are
   // rejected. Confidence is printed as a percentage.
   if(proof.Length==0 || p.GrantsPermission || p.AgeWorldTicks<0) return ""; value=p.IsSuggestion?Pick(ru,"совет","advice"):Pick(ru,"пока не совет","not advice yet"); return proof+" — "+subject+"; "+value+", "+I(p.Confidence)+"%, "+Age(p.AgeWorldTicks,ru)+Pick(ru," по времени мира."," in world time.")+Pick(ru," Основание: «"," Basis: «")+p.Reason+"»";
  }
  static string RespawnLine(BriefRespawnItem item,bool ru,Func<string,string> itemLabel)
  {
   // The label comes from the source's item and falls back to Detail when there is no source or
   // item.
   var f=item.Forecast; string item2=Label(f.Source?.Item ?? f.Detail,itemLabel);
   // Waiting rounds the remaining time up to whole minutes of 600,000,000 ticks. For example,
   // 650,000,000 ticks gives 1 plus 1 for the remainder, so 2 min.
   string outcome; switch(f.State){case RespawnForecastState.Waiting:long min=f.RemainingTicks/600000000L+(f.RemainingTicks%600000000L>0?1:0);outcome=Pick(ru,"по таймеру пустой точки — примерно через ","from the empty-source timer — about ")+I(min)+Pick(ru," мин; урожай не проверен"," min; yield is unverified");break;case RespawnForecastState.EstimatedReady:outcome=Pick(ru,"таймер истёк; урожай ещё не проверен","the timer elapsed; yield is still unverified");break;case RespawnForecastState.ObservedReady:outcome=Pick(ru,"по недавней записи осмотра точка была доступна; нужен новый осмотр","a recent inspection record showed it available; inspect again");break;case RespawnForecastState.NonRenewable:outcome=Pick(ru,"в данных игры нет таймера; срок не вычислен","game data has no timer; no return time calculated");break;case RespawnForecastState.PlayerReport:outcome=Pick(ru,"по твоим словам; срок не вычислен","player report; no return time calculated");break;case RespawnForecastState.AmbiguousSource:outcome=Pick(ru,"источник таймера не определён; нужен осмотр","the timer source is ambiguous; inspect the source");break;case RespawnForecastState.Gone:outcome=Pick(ru,"при повторном осмотре не найден; появление не подтверждено","absent on reinspection; its return is unverified");break;case RespawnForecastState.FutureObservation:outcome=Pick(ru,"время наблюдения ещё не подтверждено; срок не вычислен","the observation time is unverified; no return time calculated");break;case RespawnForecastState.LowConfidence:outcome=Pick(ru,"надёжности наблюдения недостаточно; нужен осмотр","the observation is not reliable enough; inspect the source");break;case RespawnForecastState.Unsupported:outcome=Pick(ru,"для этого источника срок повторного сбора не рассчитывается","gathering times are not calculated for this source");break;case RespawnForecastState.NeedsRecheck:outcome=Pick(ru,"нужен повторный осмотр; срок не подтверждён","inspect again; the return time is unverified");break;case RespawnForecastState.TimingOverflow:outcome=Pick(ru,"срок не удалось рассчитать; нужен осмотр","the time could not be calculated; inspect the source");break;default:outcome=Pick(ru,"данных для расчёта срока пока нет","there is not enough data to calculate a time");break;}
   string origin=item.Source==ObservedPlaceSource.GivenByPlayer?Pick(ru,"по твоим словам","player report"):Pick(ru,"запись осмотра в мире","world inspection record");
   // A record without an age is marked unverified instead of being dropped.
   string age=item.AgeWorldTicks.HasValue?Age(item.AgeWorldTicks.Value,ru)+Pick(ru," по времени мира"," in world time"):Pick(ru,"возраст записи не подтверждён","record age is unverified");
   return "«"+item2+"»: "+outcome+". "+origin+", "+age+".";
  }
  /// <summary>
  /// Ages under one second read "just now". Larger ages are truncated to the largest whole unit:
  /// 3599 s gives 59 min and 5400 s gives 1 hr.
  /// </summary>
  static string Age(long ticks,bool ru){if(ticks<10000000L)return Pick(ru,"только что","just now");long s=ticks/10000000L;if(s<60)return I(s)+Pick(ru," сек назад"," sec ago");if(s<3600)return I(s/60)+Pick(ru," мин назад"," min ago");if(s<86400)return I(s/3600)+Pick(ru," ч назад"," hr ago");return I(s/86400)+Pick(ru," сут назад"," days ago");}
  /// <summary>
  /// The localized name is used only when it is non-null, at most 96 characters and passes
  /// CompleteLine; otherwise the raw key is shown.
  /// </summary>
  static string Label(string key,Func<string,string> localize)
  {
   if(localize==null)return key;
   string value=localize(key);
   if(value==null||value.Length>96||!CompleteLine(value))return key;
   return value;
  }
  /// <summary>
  /// Nothing is added for a zero count.
  /// </summary>
  static void AddOmitted(List<string> lines,int count,bool ru,string ruNoun,string enNoun){if(count>0)lines.Add(ru?"В кратких заметках не показано "+ruNoun+": "+I(count)+".":I(count)+" "+enNoun+" omitted from these short notes.");}
  /// <summary>
  /// Invariant culture keeps digits free of locale group separators.
  /// </summary>
  static string I(long value)=>value.ToString(CultureInfo.InvariantCulture);
  /// <summary>
  /// Rejects blank text and text over 384 characters. Also rejects control characters (including
  /// newlines), Unicode line and paragraph separators, bidirectional embedding, override and
  /// isolate marks, and unpaired surrogates, so each record stays a single plain line.
  /// </summary>
  static bool CompleteLine(string value){
   if(string.IsNullOrWhiteSpace(value)||value.Length>MaximumLineCharacters)return false;
   for(int i=0;i<value.Length;i++){char c=value[i];if(char.IsControl(c)||c=='\u2028'||c=='\u2029'||(c>='\u202A'&&c<='\u202E')||(c>='\u2066'&&c<='\u2069'))return false;if(char.IsHighSurrogate(c)){i++;if(i>=value.Length||!char.IsLowSurrogate(value[i]))return false;}else if(char.IsLowSurrogate(c))return false;}
   return true;
  }
  /// <summary>
  /// Chooses the Russian text when russian is true, otherwise the English text.
  /// </summary>
  static string Pick(bool russian,string ru,string en)=>russian?ru:en; }
}
