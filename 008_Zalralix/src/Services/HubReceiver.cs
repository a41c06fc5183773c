namespace Zalralix.Services
{
    /// <summary>
    /// Tracks which open page is allowed to act on remote commands relayed from the Elements Hub.
    /// The most recent claimant is the active receiver.
    /// </summary>
    public static class HubReceiver
    {
        private static readonly List<object> Receivers = new();
        private static readonly Lock Gate = new();

        /// <summary>Marks the owner as the active command receiver.</summary>
        public static void Claim(object owner)
        {
            lock (Gate)
            {
                // Removing first means a repeated claim moves the owner to the end instead of
                // adding a duplicate.
                Receivers.Remove(owner);
                Receivers.Add(owner);
            }
        }

        /// <summary>Removes the owner from the command receivers.</summary>
        public static void Release(object owner)
        {
            lock (Gate)
            {
                // Releasing the active owner hands control back to the previous claimant that is
                // still registered.
                Receivers.Remove(owner);
            }
        }

        /// <summary>True when the owner is the most recent claimant.</summary>
        public static bool IsActive(object owner)
        {
            lock (Gate)
            {
                // Comparison is by reference, since the elements are plain objects.
                return Receivers.Count > 0 && Receivers[^1] == owner;
            }
        }
    }
}
