/*
 * Maps each key-plus-modifier combination to a list of async handlers with descriptions, and is
 * safe for concurrent registration and lookup. Registering appends to that combination's list, so
 * several handlers can share one key. Handling a key press starts every matching handler on the
 * thread pool without awaiting it and only logs faults. Listing formats each entry as a padded key
 * label followed by its description.
 */
using System.Collections.Concurrent;

namespace Jalsavo.ElementsHub.Business.Core.Hotkeys
{
    internal sealed class HotkeyService : IHotkeyService
    {
        /// <summary>
        /// The concurrent dictionary only protects adding keys, so each inner list is locked on
        /// itself wherever it is read or written.
        /// </summary>
        private readonly ConcurrentDictionary<(ConsoleKey Key, ConsoleModifiers Modifiers), List<(Func<Task> Handler, string Description)>> _handlers = new();

        public void RegisterHotkey(ConsoleKey key, ConsoleModifiers modifiers, Func<Task> handler, string description = "")
        {
            var handlers = _handlers
                .GetOrAdd((key, Normalize(modifiers)), _ => new List<(Func<Task> Handler, string Description)>());

            lock (handlers)
            {
                handlers.Add((handler, description));
            }
        }

        public bool TryHandle(ConsoleKeyInfo keyInfo)
        {
            var token = (keyInfo.Key, Normalize(keyInfo.Modifiers));
            if (!_handlers.TryGetValue(token, out var handlers))
                return false;

            List<(Func<Task> Handler, string Description)> handlersCopy;
            // Copying under the lock lets handlers start outside it, and a registration that runs
            // at the same time cannot disturb the loop.
            lock (handlers)
            {
                handlersCopy = handlers.ToList();
            }

            foreach (var (handler, description) in handlersCopy)
            {
                // The handlers are fire-and-forget: TryHandle returns before they finish, and a
                // faulted one yields only a warning with its base exception and description.
                Task.Run(handler).ContinueWith(task =>
                {
                    SeltaVex.Logger.RLog.Warning(task.Exception?.GetBaseException(), "Hotkey handler failed: {desc}", description);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            // This is true only if at least one handler was started; a combination whose list is
            // still empty counts as unhandled.
            return handlersCopy.Count > 0;
        }

        public IReadOnlyList<string> GetRegisteredHotkeys()
        {
            List<string> list = new List<string>();
            foreach (var entry in _handlers)
            {
                var (key, mods) = entry.Key;
                var handlers = entry.Value;
                lock (handlers)
                {
                    foreach (var item in handlers)
                    {
                        string hotkeyFull = $"{FormatModifiers(mods)}+{key}";
                        list.Add($"{hotkeyFull,-15}{(string.IsNullOrWhiteSpace(item.Description) ? string.Empty : item.Description)}");
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Modifiers are returned unchanged, so a key matches only its exact modifier combination.
        /// </summary>
        private static ConsoleModifiers Normalize(ConsoleModifiers mods)
        {
            return mods;
        }

        private static string FormatModifiers(ConsoleModifiers mods)
        {
            var parts = new List<string>();
            if (mods.HasFlag(ConsoleModifiers.Control)) parts.Add("Ctrl");
            if (mods.HasFlag(ConsoleModifiers.Shift)) parts.Add("Shift");
            if (mods.HasFlag(ConsoleModifiers.Alt)) parts.Add("Alt");
            return parts.Count == 0 ? "<none>" : string.Join("+", parts);
        }
    }
}
