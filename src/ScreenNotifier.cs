/*
 * Queues in-game screen messages about connection changes, effect requests and free text, and
 * shows them only when Drain runs. Each public post method checks the settings, builds the text
 * and calls Enqueue, which stores a closure in the lock-guarded queue. Drain takes one closure at
 * a time under the lock and runs it outside the lock, logging any failure. Closures that carry an
 * archive style also copy their text into the stock Messages panel.
 */
using System;
using System.Collections.Generic;

using ConnectorLib.JSON;

using KSP.UI.Screens;

using UnityEngine;

namespace PriroTia
{
    /// <summary>
    /// Posts PriroTia state as in-game screen messages. Messages are queued and shown
    /// when Drain is called.
    /// </summary>
    public static class ScreenNotifier
    {
        // Effects that spawn or rename something on behalf of a viewer.
        private static readonly HashSet<string> VIEWER_SPAWN_CODES = new()
        {
            "spacewalk", "stowaway", "recruitviewer", "viewasteroid", "renamevessel",
        };

        // Posts are queued under a lock and only run when Drain is called.
        private static readonly Queue<Action> m_pending = new();
        /// <summary>
        /// Every read or write of m_pending, in Enqueue and in Drain, happens inside this lock.
        /// </summary>
        private static readonly object m_lock = new();

        /// <summary>
        /// Connection posts are always given an archive style: green with the achievement icon on
        /// connect, red with the alert icon on disconnect.
        /// </summary>
        public static void PostConnection(bool connected)
        {
            if (!MessagesEnabled) return;

            Enqueue(
                connected ? "PriroTia connected" : "PriroTia disconnected",
                new ArchiveStyle(
                    connected ? MessageSystemButton.MessageButtonColor.GREEN : MessageSystemButton.MessageButtonColor.RED,
                    connected
                        ? MessageSystemButton.ButtonIcons.ACHIEVE
                        : MessageSystemButton.ButtonIcons.ALERT
                )
            );
        }

        public static void Post(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (!MessagesEnabled) return;

            Enqueue(message);
        }

        public static void PostEffect(EffectRequest request)
        {
            string code = request.code;
            bool viewerSpawn = code != null && VIEWER_SPAWN_CODES.Contains(code);

            // Viewer spawns have their own toggle and are announced even when other messages are off.
            if (!MessagesEnabled && (!viewerSpawn || !ViewerSpawnsEnabled))
                return;

            ModConfig settings = PriroTiaMod.Instance?.Settings;
            string effectName = EffectNames.Describe(code);
            // The ?? binds tighter than ?:, so a missing settings object counts as true, and the
            // text becomes the viewer display name plus " sent " plus the effect name.
            string text = settings?.ShowViewerNames.Value ?? true
                ? request.GetViewerDisplayName("the crowd") + " sent " + effectName
                : effectName;

            Enqueue(
                text,
                viewerSpawn
                    ? new ArchiveStyle(MessageSystemButton.MessageButtonColor.ORANGE,
                        MessageSystemButton.ButtonIcons.ACHIEVE)
                    : null
            );
        }

        public static void Drain()
        {
            while (true)
            {
                Action post;
                // The lock is released before the post runs, so Enqueue is not blocked while a
                // message is shown. Posts queued during a drain run in the same call, because the
                // loop stops only when it finds the queue empty.
                lock (m_lock)
                {
                    if (m_pending.Count == 0) return;
                    post = m_pending.Dequeue();
                }

                // Never let a failing post escape into the caller.
                try
                {
                    post();
                }
                catch (Exception e)
                {
                    PriroTiaMod.Instance?.Logger.LogWarning("PriroTia screen message failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A missing mod instance or missing settings counts as enabled.
        /// </summary>
        private static bool MessagesEnabled => PriroTiaMod.Instance?.Settings?.ShowInGameMessages.Value ?? true;

        private static bool ViewerSpawnsEnabled => PriroTiaMod.Instance?.Settings?.AnnounceViewerSpawns.Value ?? true;

        private static void Enqueue(string text, ArchiveStyle? archive = null)
        {
            // The duration is read when the message is queued, not when it is shown, and defaults
            // to 3 seconds.
            float duration = PriroTiaMod.Instance?.Settings?.MessageDuration.Value ?? 3f;

            lock (m_lock)
            {
                m_pending.Enqueue(() =>
                {
                    ScreenMessages.PostScreenMessage(text, duration, ScreenMessageStyle.UPPER_CENTER, CcTheme.Royal50);

                    if (archive != null)
                        ArchiveToMessageSystem(text, archive.Value);
                });
            }
        }

        private const string ARCHIVE_TITLE = "PriroTia";

        private readonly record struct ArchiveStyle(
            MessageSystemButton.MessageButtonColor Color,
            MessageSystemButton.ButtonIcons Icon);

        // Mirror the moment into the stock Messages panel so it can be read after the transient
        // pop-up fades. An identical unread message is not added twice.
        private static void ArchiveToMessageSystem(string text, ArchiveStyle style)
        {
            // Archive failures are logged here with their own warning, so the pop-up that was
            // already posted still counts as shown.
            try
            {
                if (!(PriroTiaMod.Instance?.Settings?.PostToMessageSystem.Value ?? true))
                    return;

                MessageSystem system = MessageSystem.Instance;
                if (system == null || !MessageSystem.Ready)
                    return;

                // Only unread messages block a duplicate, so text that matches a message already
                // read is archived again.
                if (system.FindMessages(
                        m => !m.IsRead && m.messageTitle == ARCHIVE_TITLE && m.message == text).Count > 0)
                    return;

                system.AddMessage(new MessageSystem.Message(
                    ARCHIVE_TITLE, text, style.Color, style.Icon), true);
            }
            catch (Exception e)
            {
                PriroTiaMod.Instance?.Logger.LogWarning(
                    "PriroTia could not archive to the Messages panel: " + e.Message);
            }
        }
    }
}
