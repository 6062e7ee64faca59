/*
 * Turns command, transfer and registry outcomes into keys, and keys into a Russian and English
 * phrase pair held in one static table. A caller maps an outcome to a key with one of the KeyFor
 * overloads, then fetches both language variants with TryGet. An empty key from KeyFor means there
 * is no phrase to say, and TryGet on "" returns false because no entry uses that key. Filling the
 * {0} and {1} placeholders is left to the caller. OwnershipTransferResult pairs a transfer status
 * with the registry that a successful handover produced.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The Russian and English phrases the companion says about commands, trust and handover,
/// looked up by key. A phrase carrying {0} or {1} is formatted with a name or a number.
/// </summary>
public static class CommanderTexts
{
    /// <summary>
    /// Keys are matched ordinally, so case and spelling must be exact: "CMD.stale" finds nothing.
    /// Each value is a (Ru, En) tuple in that order. Keys such as "trust.added", "cmd.accepted" or
    /// "cmd.network_closed" are returned by no KeyFor overload here, so they are reached only by
    /// passing the literal key to TryGet. The "trust.full" text states a limit of eight in words,
    /// which has to track CommanderRegistry.MaximumTrusted by hand.
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string En)> Table =
        new(StringComparer.Ordinal)
        {
            ["cmd.denied.role"] = (
                "У тебя нет права на это поручение: оно доступно только владельцу.",
                "You are not allowed to give this order: only my owner may."),
            ["cmd.denied.guest"] = (
                "Гостям доступны только разговор и статус.",
                "Guests can only talk to me and ask for my status."),
            ["cmd.denied.none"] = (
                "У тебя нет права командовать этим напарником.",
                "You have no right to command this companion."),
            ["cmd.owner_priority"] = (
                "Сейчас выполняю поручение владельца.",
                "I am carrying out my owner's order right now."),
            ["cmd.flipflop"] = (
                "Меня слишком быстро переключают разными командами. Подожди пару секунд.",
                "I am being switched between commands too fast. Please wait a few seconds."),
            ["cmd.needs_owner"] = (
                "Это оторвало бы меня от поручения владельца. Пусть владелец скажет «подтверждаю приказ».",
                "That would pull me away from my owner's job. The owner must say \"confirm order\"."),
            ["cmd.stale"] = (
                "Эта команда устарела: более новая уже принята.",
                "That command is out of date: a newer one was already accepted."),
            ["cmd.accepted"] = (
                "Команда принята; завершение подтверждается только действиями в мире.",
                "Command accepted; completion is confirmed only by actions in the world."),
            ["cmd.duplicate"] = (
                "Я уже делаю это.",
                "I am already doing that."),
            ["cmd.invalid"] = (
                "Не понял команду. Скажи проще, например «за мной» или «стой».",
                "I could not make sense of that command. Say it again."),
            ["cmd.network_closed"] = (
                "В сетевой игре эта версия не проверена, поэтому слушаюсь только владельца.",
                "Network play is not verified in this version: other players' orders are closed."),

            ["trust.added"] = (
                "Теперь я доверяю {0}: можно звать, останавливать и отводить меня, но не трогать имущество, карту и опасные поручения.",
                "I now trust {0}: they may call, stop and pull me back, but not touch my gear, the map or dangerous orders."),
            ["trust.removed"] = (
                "Больше не доверяю {0}.",
                "I no longer trust {0}."),
            ["trust.exists"] = (
                "{0} уже в списке доверенных.",
                "{0} is already trusted."),
            ["trust.not_listed"] = (
                "{0} нет в списке доверенных.",
                "{0} is not on the trusted list."),
            ["trust.no_player"] = (
                "Игрок с таким именем рядом не найден. Назови ник точно.",
                "No player with that name is here. Say the exact name."),
            ["trust.full"] = (
                "Список доверенных полон: не больше восьми.",
                "The trusted list is full: at most eight."),
            ["trust.self"] = (
                "Ты владелец: себе доверять не нужно.",
                "You are the owner: no trust is needed."),
            ["trust.save_failed"] = (
                "Не удалось надёжно сохранить список доверенных. Ничего не изменено.",
                "The trusted list could not be saved reliably. Nothing changed."),
            ["trust.damaged"] = (
                "Список доверенных повреждён; пока подчиняюсь только владельцу, исходные данные сохранены.",
                "The trusted list is damaged; I obey only the owner for now and the original data is kept."),
            ["trust.status"] = (
                "Владелец — ты. Доверенные: {0}.",
                "My owner is you. Trusted: {0}."),
            ["trust.status.none"] = (
                "Кроме тебя, я никому не подчиняюсь.",
                "I obey nobody but you."),
            ["trust.not_owner"] = (
                "Права меняет только владелец, и только когда стоит рядом со мной.",
                "Only the owner changes rights, in person and next to me."),
            ["guests.on"] = (
                "Гости могут со мной разговаривать и спрашивать статус.",
                "Guests may talk to me and ask for my status."),
            ["guests.off"] = (
                "Разговаривать со мной могут только владелец и доверенные.",
                "Only the owner and trusted players may talk to me."),
            ["transfer.proposed"] = (
                "Передача предложена игроку {0}. Скажи «подтверждаю передачу», затем {0} должен принять в течение 60 секунд.",
                "Transfer offered to {0}. Say \"confirm transfer\", then {0} must accept within 60 seconds."),
            ["transfer.confirmed"] = (
                "Передача подтверждена. Жду, когда {0} её примет: осталось {1} сек.",
                "Transfer confirmed. Waiting for {0} to accept, {1} s left."),
            ["transfer.accepted"] = (
                "Передача выполнена: теперь мой владелец — {0}.",
                "Transfer done: my owner is now {0}."),
            ["transfer.cancelled"] = (
                "Передача отменена.",
                "Transfer cancelled."),
            ["transfer.no_offer"] = (
                "Сейчас нет предложения о передаче.",
                "There is no transfer offer right now."),
            ["transfer.pending"] = (
                "Одна передача уже ожидает ответа.",
                "One transfer is already waiting for an answer."),
            ["transfer.expired"] = (
                "Предложение о передаче истекло. Его нужно сделать заново.",
                "The transfer offer expired. It must be made again."),
            ["transfer.unsafe"] = (
                "Передать можно только в спокойном режиме: без рабочего поручения и открытого журнала имущества.",
                "I can be handed over only when idle: no work order and no open inventory journal."),
            ["transfer.not_recipient"] = (
                "Принять передачу может только названный игрок.",
                "Only the named player may accept the transfer."),
            ["transfer.not_confirmed"] = (
                "Владелец ещё не подтвердил передачу.",
                "The owner has not confirmed the transfer yet."),
            ["transfer.stale"] = (
                "Предложение устарело: владелец или права уже изменились.",
                "The offer is out of date: the owner or the rights already changed."),
            ["transfer.nonce"] = (
                "Этот ответ не относится к текущему предложению или уже использован.",
                "That answer does not belong to the current offer or was already used."),
            ["transfer.invalid"] = (
                "Этому игроку меня передать нельзя.",
                "A transfer to this player is not possible."),
            ["transfer.save_failed"] = (
                "Передачу не удалось надёжно записать; владелец прежний.",
                "The transfer could not be written reliably; the owner is unchanged."),
            ["order.none"] = (
                "Нет удержанного приказа, который ждёт подтверждения.",
                "There is no held order waiting for confirmation."),
            ["order.applied"] = (
                "Приказ подтверждён и принят.",
                "Order confirmed and accepted."),
            ["order.held"] = (
                "Приказ {0} удержан: он оторвал бы меня от твоего поручения. Скажи «подтверждаю приказ», если согласен.",
                "{0}'s order is held: it would pull me away from your job. Say \"confirm order\" to allow it."),
        };

    /// <summary>
    /// Yields every key with both of its phrases, lazily, in the dictionary's enumeration order
    /// rather than sorted order. This allows the whole table to be walked, for example to check
    /// that each pair carries the same placeholders.
    /// </summary>
    public static IEnumerable<(string Key, string Ru, string En)> Entries()
    {
        foreach (var pair in Table)
            yield return (pair.Key, pair.Value.Ru, pair.Value.En);
    }

    /// <summary>
    /// On a hit, both outs receive the stored phrases. On a miss, both become "" and the method
    /// returns false, so a caller can pass the empty key from KeyFor without a special case. A null
    /// key throws from Dictionary.TryGetValue.
    /// </summary>
    public static bool TryGet(string key, out string ru, out string en)
    {
        if (Table.TryGetValue(key, out var text))
        {
            ru = text.Ru;
            en = text.En;
            return true;
        }

        ru = en = "";
        return false;
    }

    /// <summary>
    /// This is the number of table entries. No code here adds to or removes from the private
    /// dictionary after its initializer runs.
    /// </summary>
    public static int Count => Table.Count;

    /// <summary>
    /// The role matters only for Forbidden. A Guest gets "cmd.denied.guest", None gets
    /// "cmd.denied.none", and any other role, such as Owner or Trusted, gets "cmd.denied.role".
    /// Every other listed verdict ignores the role. Any verdict not listed falls through to "",
    /// which means there is no phrase.
    /// </summary>
    public static string KeyFor(CommandVerdict verdict, CommanderRole role) => verdict switch
    {
        CommandVerdict.Forbidden => role == CommanderRole.Guest ? "cmd.denied.guest"
            : role == CommanderRole.None ? "cmd.denied.none" : "cmd.denied.role",
        CommandVerdict.OwnerPriority => "cmd.owner_priority",
        CommandVerdict.FlipFlop => "cmd.flipflop",
        CommandVerdict.NeedsOwnerConfirmation => "cmd.needs_owner",
        CommandVerdict.Stale => "cmd.stale",
        CommandVerdict.Duplicate => "cmd.duplicate",
        CommandVerdict.InvalidInput => "cmd.invalid",
        _ => ""
    };

    /// <summary>
    /// Ok yields "", so a successful transfer has no phrase from this mapping. WrongNonce and
    /// NonceReused share one phrase, and so do InvalidTarget and InvalidTime. AlreadyConfirmed
    /// reuses "transfer.confirmed", whose text needs a name for {0} and a seconds count for {1}.
    /// Unlike the verdict overload, an unlisted status falls back to "transfer.invalid" rather than
    /// "".
    /// </summary>
    public static string KeyFor(OwnershipTransferStatus status) => status switch
    {
        OwnershipTransferStatus.Ok => "",
        OwnershipTransferStatus.NoOffer => "transfer.no_offer",
        OwnershipTransferStatus.AlreadyPending => "transfer.pending",
        OwnershipTransferStatus.NotOwner => "trust.not_owner",
        OwnershipTransferStatus.NotRecipient => "transfer.not_recipient",
        OwnershipTransferStatus.WrongNonce or OwnershipTransferStatus.NonceReused
            => "transfer.nonce",
        OwnershipTransferStatus.Expired => "transfer.expired",
        OwnershipTransferStatus.SelfTransfer => "trust.self",
        OwnershipTransferStatus.InvalidTarget or OwnershipTransferStatus.InvalidTime
            => "transfer.invalid",
        OwnershipTransferStatus.OwnerNotConfirmed => "transfer.not_confirmed",
        OwnershipTransferStatus.AlreadyConfirmed => "transfer.confirmed",
        OwnershipTransferStatus.StaleGeneration => "transfer.stale",
        OwnershipTransferStatus.Unsafe => "transfer.unsafe",
        _ => "transfer.invalid"
    };

    /// <summary>
    /// Both Ok and Unchanged yield "". This means a WithGuestAccess call that repeats the current
    /// setting is silent here. InvalidPlayer and InvalidName both map to "trust.no_player".
    /// StaleGeneration borrows the transfer phrase. Any status not listed, such as VersionOverflow,
    /// maps to "trust.save_failed".
    /// </summary>
    public static string KeyFor(RegistryStatus status) => status switch
    {
        RegistryStatus.Ok => "",
        RegistryStatus.NotOwner => "trust.not_owner",
        RegistryStatus.InvalidPlayer or RegistryStatus.InvalidName => "trust.no_player",
        RegistryStatus.SelfTarget => "trust.self",
        RegistryStatus.AlreadyTrusted => "trust.exists",
        RegistryStatus.NotTrusted => "trust.not_listed",
        RegistryStatus.ListFull => "trust.full",
        RegistryStatus.StaleGeneration => "transfer.stale",
        RegistryStatus.Unchanged => "",
        _ => "trust.save_failed"
    };
}

/// <summary>
/// What a handover produced: a status and, on success, the registry that now governs the
/// companion.
/// </summary>
public readonly struct OwnershipTransferResult
{
    /// <summary>
    /// On failure this holds the reason for refusing the handover. KeyFor(OwnershipTransferStatus)
    /// turns it into a phrase key.
    /// </summary>
    public OwnershipTransferStatus Status { get; }
    /// <summary>
    /// This is null unless the constructor was given a registry. For a successful handover, it is
    /// the registry that now governs the companion.
    /// </summary>
    public CommanderRegistry? Registry { get; }
    /// <summary>
    /// This is true only for the Ok status. It does not look at whether Registry is set.
    /// </summary>
    public bool Ok => Status == OwnershipTransferStatus.Ok;

    /// <summary>
    /// The registry argument defaults to null, so a failure result can be built from the status
    /// alone, for example new OwnershipTransferResult(OwnershipTransferStatus.Expired).
    /// </summary>
    public OwnershipTransferResult(OwnershipTransferStatus status, CommanderRegistry? registry = null)
    {
        Status = status;
        Registry = registry;
    }
}
