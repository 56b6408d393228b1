/*
 * Keeps running transfers in an observable collection for the UI. RunItemAsync adds a
 * TransferItem, awaits the work with the item's token and removes the item in a finally block. The
 * item therefore leaves the list whether the work completes, throws or is cancelled, while any
 * exception still reaches the caller. RunAsync adapts byte-progress work by routing a Progress<T>
 * into TransferItem.Report. HasActive, HasActiveVault and BlockMessage are re-announced on every
 * add and remove.
 */
using System.Collections.ObjectModel;
using Reliquary.Core;

namespace Reliquary.Shared.Services;

public sealed class TransferTracker : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public ObservableCollection<TransferItem> Active { get; } = new();
    public bool HasActive => Active.Count > 0;
    /// <summary>
    /// Counts every kind except git.
    /// </summary>
    public bool HasActiveVault => Active.Any(t => t.Kind != "git");

    /// <summary>
    /// E.g. with three transfers the message quotes the first item's Summary and adds "и ещё 2".
    /// </summary>
    public string BlockMessage => Active.Count == 0 ? null
        : "Нельзя закрыть приложение: " + Active[0].Summary
          + (Active.Count > 1 ? " и ещё " + (Active.Count - 1) : "")
          + ". Дождитесь завершения или прервите кнопкой «Прервать».";

    /// <summary>Фоновая передача с байтовым прогрессом через IProgress; работа ведётся
    /// с токеном прерывания ячейки.</summary>
    public Task RunAsync(string kind, string name,
        Func<IProgress<TransferProgress>, CancellationToken, Task> work)
        => RunItemAsync(kind, name, (item, ct) =>
        {
            // Progress<T> posts Report through the synchronization context captured here, if there
            // is one.
            var p = new Progress<TransferProgress>(item.Report);
            return work(p, ct);
        });

    /// <summary>Передача, ведущая собственную шкалу подстадий.</summary>
    public async Task RunItemAsync(string kind, string name,
        Func<TransferItem, CancellationToken, Task> work)
    {
        var item = new TransferItem(kind, name);
        Active.Add(item);
        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(HasActiveVault));
        OnPropertyChanged(nameof(BlockMessage));
        try { await work(item, item.Token); }
        finally
        {
            Active.Remove(item);
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasActiveVault));
            OnPropertyChanged(nameof(BlockMessage));
        }
    }

    /// <summary>Секундный импульс — обновляет подписи стадий.</summary>
    public void Tick()
    {
        foreach (var t in Active) t.Tick();
    }
}
