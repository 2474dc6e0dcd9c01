/*
 * Shortcuts that map each source item to an inner observable and flatten the results. Switch keeps
 * only the newest inner stream, Concat subscribes to them one at a time in arrival order, and
 * Merge runs them all at once and interleaves their output.
 */
using System.Reactive.Linq;

namespace ixvoTra.Sync.UI.Extensions;

public static class ReactiveExtensions
{
    /// <summary>
    /// When a new source item arrives, the previous inner observable is dropped, so only results
    /// for the latest input reach subscribers.
    /// </summary>
    public static IObservable<TOutput> SwitchSelect<TInput, TOutput>(this IObservable<TInput> source,
        Func<TInput, IObservable<TOutput>> selector)
    {
        return source.Select(selector).Switch();
    }

    /// <summary>
    /// Each inner observable starts only after the one before it completes, so output order follows
    /// input order.
    /// </summary>
    public static IObservable<TOutput> ConcatSelect<TInput, TOutput>(this IObservable<TInput> source,
        Func<TInput, IObservable<TOutput>> selector)
    {
        return source
            .Select(selector)
            .Concat();
    }

    /// <summary>
    /// All inner observables run at the same time, so their items can arrive in any order relative
    /// to each other.
    /// </summary>
    public static IObservable<TOutput> MergeSelect<TInput, TOutput>(this IObservable<TInput> source,
        Func<TInput, IObservable<TOutput>> selector)
    {
        return source
            .Select(selector)
            .Merge();
    }
}
