/*
 * Arbitrates the radio calls requested through its two public request methods. It holds at most
 * one pending call and hands it to HyperLapManager when timing allows. Each frame, Update refills
 * the empty pending slot, first from the bounded queue by priority and age, then from the single
 * deferred position call once the queue is empty. It then checks the pending call against its
 * lifetime, the gap since the last send, its validity callback, the busy radio and a short
 * decision window. A more urgent arrival during that wait pushes the pending call into the queue
 * or the deferred slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Central radio call authority.
/// Controls urgency, queueing and priority so older calls do not block newer urgent calls.
/// </summary>
public class RadioPriorityManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the first instance keeps it and any later one destroys its own GameObject.
    /// </summary>
    public static RadioPriorityManager Instance { get; private set; }

    [Header("Radio Timing")]

    [Tooltip("Minimale stilte tussen normale radio calls.")]
    public float minimumRadioGap = 1.5f;

    [Tooltip("Hoe lang een wachtend bericht maximaal relevant blijft.")]
    public float pendingMessageLifetime = 5.0f;

    [Tooltip("Korte wachttijd waarin gelijktijdige calls op prioriteit worden vergeleken.")]
    [Min(0f)]
    public float priorityDecisionWindow = 0.15f;

    [Tooltip(
        "Hoe lang een bevestigde position-change call apart bewaard mag blijven terwijl urgentere radio eerst wordt afgehandeld."
    )]
    public float deferredPositionLifetime = 15f;

    [Tooltip("Hoe lang een pit-exitcall op een belangrijker bericht mag wachten.")]
    public float pitExitPendingLifetime = 20f;

    [Tooltip("Maximaal aantal normale berichten in de radioqueue.")]
    [Min(2)]
    public int maximumQueuedMessages = 12;

    [Header("Debug")]

    public bool enableDebugLogs = true;

    /// <summary>
    /// Resolved lazily; while it stays null Update returns early, so requests pile up but nothing
    /// is promoted, expired or sent.
    /// </summary>
    private HyperLapManager hyperLapManager;

    /// <summary>
    /// One request, either literal text or an AI prompt as chosen by direct; its source string also
    /// decides position and pit-exit handling and duplicate replacement in the queue.
    /// </summary>
    private class PendingRadioMessage
    {
        public string text;
        public string prompt;
        public bool direct;

        public RadioPriority priority;

        /// <summary>
        /// Taken from realtimeSinceStartup, so all timing ignores Time.timeScale; it is reset when
        /// a deferred position call is promoted.
        /// </summary>
        public float createdAt;

        public string source;
        /// <summary>
        /// Optional; when it returns false the call is discarded at the pre-send check or when
        /// queued calls are pruned.
        /// </summary>
        public Func<bool> validityCheck;
    }

    /// <summary>
    /// The only call that can be sent next; everything else waits in queuedMessages or
    /// deferredPositionMessage.
    /// </summary>
    private PendingRadioMessage pendingMessage;
    /// <summary>
    /// Holds one position call; storing another overwrites it without notice.
    /// </summary>
    private PendingRadioMessage deferredPositionMessage;

    /// <summary>
    /// Starts far in the past so the first call is not held back by minimumRadioGap.
    /// </summary>
    private float lastRadioCallTime = -999f;
    private readonly List<PendingRadioMessage> queuedMessages = new List<PendingRadioMessage>();
    /// <summary>
    /// Deferred expiry counts from this storage time, not from the call's createdAt.
    /// </summary>
    private float deferredPositionStoredAt = -999f;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    private void Start()
    {
        Debug.Log("[RadioPriority] STARTED - RadioPriorityManager is active.");
        FindReferences();
    }

    private void Update()
    {
        if (hyperLapManager == null)
        {
            FindReferences();

            if (hyperLapManager == null)
                return;
        }

        TrySendPendingMessage();
    }

    private void FindReferences()
    {
        if (hyperLapManager == null)
        {
            hyperLapManager = HyperLapManager.Instance;

            if (hyperLapManager == null)
                hyperLapManager = FindFirstObjectByType<HyperLapManager>();
        }
    }

    public void RequestDirectCall(
        string text,
        RadioPriority priority,
        string source = "",
        Func<bool> validityCheck = null
    )
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Blank or whitespace text is ignored above; validityCheck is re-run before sending, so a
        // stale direct call can be dropped.
        QueueOrSend(
            new PendingRadioMessage
            {
                text = text,
                prompt = "",

                direct = true,
                priority = priority,

                createdAt = Time.realtimeSinceStartup,

                source = source,
                validityCheck = validityCheck,
            }
        );
    }

    public void RequestAICall(string prompt, RadioPriority priority, string source = "")
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return;

        // Carries no validity check, so only its lifetime can discard it.
        QueueOrSend(
            new PendingRadioMessage
            {
                text = "",
                prompt = prompt,

                direct = false,
                priority = priority,

                createdAt = Time.realtimeSinceStartup,

                source = source,
            }
        );
    }

    /// <summary>
    /// Places a new call relative to the single pending slot. Example: a normal call is pending and
    /// a higher-priority POSITION_LOST arrives, so the old call moves to the queue and the position
    /// call becomes pending. Had the position call been equal or lower, it would have gone to the
    /// deferred slot.
    /// </summary>
    private void QueueOrSend(PendingRadioMessage message)
    {
        if (pendingMessage == null)
        {
            pendingMessage = message;
            LogQueued(message);
            return;
        }

        // Position calls replace each other regardless of priority, so only the latest position
        // state is announced and the older one is dropped.
        if (IsPositionMessage(message) && IsPositionMessage(pendingMessage))
        {
            pendingMessage = message;

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RadioPriority] Updated pending position call | Source=" + message.source
                );
            }

            return;
        }

        // Only a strictly higher priority takes over; the displaced call keeps its original
        // createdAt, so its lifetime keeps running while stored.
        if (message.priority > pendingMessage.priority)
        {
            if (IsPositionMessage(pendingMessage))
                StoreDeferredPositionMessage(pendingMessage);
            else
                StoreQueuedMessage(pendingMessage);

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RadioPriority] Replacing pending call | "
                        + "Old="
                        + pendingMessage.source
                        + " "
                        + $"({pendingMessage.priority}) | "
                        + "New="
                        + message.source
                        + " "
                        + $"({message.priority})"
                );
            }

            pendingMessage = message;
            return;
        }

        if (IsPositionMessage(message))
        {
            StoreDeferredPositionMessage(message);
            return;
        }

        StoreQueuedMessage(message);
    }

    /// <summary>
    /// Expiry and a failed validity check clear the slot, letting the next frame promote a stored
    /// call. The gap, a busy radio and the decision window only postpone. With defaults, a call
    /// created 0.1 s ago still waits for the 0.15 s window.
    /// </summary>
    private void TrySendPendingMessage()
    {
        // Promotion runs first so a freed slot is refilled and checked in the same frame; the
        // queue is drained before the deferred slot is considered.
        PromoteQueuedMessage();
        PromoteDeferredPositionMessage();

        if (pendingMessage == null)
            return;

        float maximumLifetime = GetMessageLifetime(pendingMessage);

        // Very old messages expire
        if (Time.realtimeSinceStartup - pendingMessage.createdAt > maximumLifetime)
        {
            if (enableDebugLogs)
            {
                Debug.Log("[RadioPriority] Pending call expired | " + $"Source={pendingMessage.source}");
            }

            pendingMessage = null;
            return;
        }

        float timeSinceLastRadio = Time.realtimeSinceStartup - lastRadioCallTime;

        // Still respect minimum radio spacing
        if (timeSinceLastRadio < minimumRadioGap)
            return;

        // Validity is evaluated only once the gap has passed, so the callback reflects state close
        // to send time.
        if (
            pendingMessage.validityCheck != null
            && !pendingMessage.validityCheck.Invoke()
        )
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RadioPriority] Pending call no longer relevant | "
                        + $"Source={pendingMessage.source}"
                );
            }

            pendingMessage = null;
            return;
        }

        // Wait until radio is free
        if (hyperLapManager.IsRadioBusy)
            return;

        // Measured from createdAt, so a call that waited out the gap or a busy radio is usually
        // already past this window.
        if (
            Time.realtimeSinceStartup - pendingMessage.createdAt
            < Mathf.Max(0f, priorityDecisionWindow)
        )
        {
            return;
        }

        PendingRadioMessage messageToSend = pendingMessage;

        // Cleared before sending so the slot is free for the next promotion.
        pendingMessage = null;

        SendMessageNow(messageToSend);
    }

    /// <summary>
    /// Adds a call behind the pending slot; a call with a non-blank source replaces a queued one
    /// with the same source (case-insensitive) in place, so a source never occupies two slots.
    /// </summary>
    private void StoreQueuedMessage(PendingRadioMessage message)
    {
        if (message == null)
            return;

        if (!string.IsNullOrWhiteSpace(message.source))
        {
            for (int index = 0; index < queuedMessages.Count; index++)
            {
                if (
                    string.Equals(
                        queuedMessages[index].source,
                        message.source,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    queuedMessages[index] = message;

                    if (enableDebugLogs)
                    {
                        Debug.Log(
                            "[RadioPriority] Updated queued call | " + $"Source={message.source}"
                        );
                    }

                    return;
                }
            }
        }

        // When full, the lowest-priority entry is evicted only if strictly below the newcomer; on
        // a tie or higher, the newcomer is the one dropped.
        if (queuedMessages.Count >= Mathf.Max(2, maximumQueuedMessages))
        {
            int weakestIndex = FindWeakestQueuedMessageIndex();

            if (weakestIndex < 0 || queuedMessages[weakestIndex].priority >= message.priority)
            {
                if (enableDebugLogs)
                {
                    Debug.Log(
                        "[RadioPriority] Queue full - dropped call | " + $"Source={message.source}"
                    );
                }

                return;
            }

            queuedMessages.RemoveAt(weakestIndex);
        }

        queuedMessages.Add(message);

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RadioPriority] QUEUED BEHIND | "
                    + $"Source={message.source} | "
                    + $"Priority={message.priority} | "
                    + $"QueueCount={queuedMessages.Count}"
            );
        }
    }

    /// <summary>
    /// Runs only when the pending slot is empty; after pruning it picks the highest priority, and
    /// the oldest createdAt among equals.
    /// </summary>
    private void PromoteQueuedMessage()
    {
        if (pendingMessage != null || queuedMessages.Count == 0)
            return;

        RemoveExpiredOrInvalidQueuedMessages();

        if (queuedMessages.Count == 0)
            return;

        int selectedIndex = 0;

        for (int index = 1; index < queuedMessages.Count; index++)
        {
            PendingRadioMessage candidate = queuedMessages[index];
            PendingRadioMessage selected = queuedMessages[selectedIndex];

            if (
                candidate.priority > selected.priority
                || (
                    candidate.priority == selected.priority
                    && candidate.createdAt < selected.createdAt
                )
            )
            {
                selectedIndex = index;
            }
        }

        pendingMessage = queuedMessages[selectedIndex];
        queuedMessages.RemoveAt(selectedIndex);
        LogQueued(pendingMessage);
    }

    private void RemoveExpiredOrInvalidQueuedMessages()
    {
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int index = queuedMessages.Count - 1; index >= 0; index--)
        {
            PendingRadioMessage message = queuedMessages[index];
            bool expired =
                Time.realtimeSinceStartup - message.createdAt > GetMessageLifetime(message);
            bool invalid = message.validityCheck != null && !message.validityCheck.Invoke();

            if (expired || invalid)
            {
                if (enableDebugLogs)
                {
                    Debug.Log(
                        "[RadioPriority] Removed queued call | "
                            + $"Source={message.source} | "
                            + $"Reason={(expired ? "Expired" : "Invalid")}"
                    );
                }

                queuedMessages.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Returns the first lowest-priority entry on ties, or -1 for an empty queue.
    /// </summary>
    private int FindWeakestQueuedMessageIndex()
    {
        if (queuedMessages.Count == 0)
            return -1;

        int weakestIndex = 0;
        for (int index = 1; index < queuedMessages.Count; index++)
        {
            if (queuedMessages[index].priority < queuedMessages[weakestIndex].priority)
                weakestIndex = index;
        }

        return weakestIndex;
    }

    /// <summary>
    /// With defaults, a POSITION_GAINED call lives 15 s, a PIT_EXIT call 20 s and any other call 5
    /// s.
    /// </summary>
    private float GetMessageLifetime(PendingRadioMessage message)
    {
        if (IsPositionMessage(message))
            return Mathf.Max(pendingMessageLifetime, deferredPositionLifetime);

        if (
            message != null
            && string.Equals(message.source, "PIT_EXIT", StringComparison.OrdinalIgnoreCase)
        )
        {
            return Mathf.Max(pendingMessageLifetime, pitExitPendingLifetime);
        }

        return pendingMessageLifetime;
    }

    /// <summary>
    /// Matches the two position sources case-insensitively; null or blank sources are never
    /// position calls.
    /// </summary>
    private bool IsPositionMessage(PendingRadioMessage message)
    {
        if (message == null || string.IsNullOrWhiteSpace(message.source))
            return false;

        return string.Equals(message.source, "POSITION_GAINED", StringComparison.OrdinalIgnoreCase)
            || string.Equals(message.source, "POSITION_LOST", StringComparison.OrdinalIgnoreCase);
    }

    private void StoreDeferredPositionMessage(PendingRadioMessage message)
    {
        deferredPositionMessage = message;
        deferredPositionStoredAt = Time.realtimeSinceStartup;

        if (enableDebugLogs)
        {
            Debug.Log("[RadioPriority] Position call deferred | " + $"Source={message.source}");
        }
    }

    /// <summary>
    /// Waits until both the pending slot and the queue are empty, so a deferred position call is
    /// announced only after all other waiting radio.
    /// </summary>
    private void PromoteDeferredPositionMessage()
    {
        if (
            pendingMessage != null
            || queuedMessages.Count > 0
            || deferredPositionMessage == null
        )
            return;

        if (
            Time.realtimeSinceStartup - deferredPositionStoredAt
            > Mathf.Max(1f, deferredPositionLifetime)
        )
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RadioPriority] Deferred position call expired | "
                        + $"Source={deferredPositionMessage.source}"
                );
            }

            deferredPositionMessage = null;
            return;
        }

        if (
            deferredPositionMessage.validityCheck != null
            && !deferredPositionMessage.validityCheck.Invoke()
        )
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RadioPriority] Deferred position call no longer relevant | "
                        + $"Source={deferredPositionMessage.source}"
                );
            }

            deferredPositionMessage = null;
            return;
        }

        pendingMessage = deferredPositionMessage;
        // The clock restarts so the promoted call gets a full lifetime and passes through the
        // decision window again.
        pendingMessage.createdAt = Time.realtimeSinceStartup;
        deferredPositionMessage = null;

        LogQueued(pendingMessage);
    }

    private void SendMessageNow(PendingRadioMessage message)
    {
        if (hyperLapManager == null || message == null)
            return;

        // Stamped before triggering, so the minimum gap counts from the moment of sending.
        lastRadioCallTime = Time.realtimeSinceStartup;

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RadioPriority] SEND | "
                    + $"Source={message.source} | "
                    + $"Priority={message.priority} | "
                    + $"Direct={message.direct}"
            );
        }

        if (message.direct)
        {
            hyperLapManager.TriggerDirectRadioCall(message.text);
        }
        else
        {
            hyperLapManager.TriggerRadioCall(message.prompt);
        }
    }

    private void LogQueued(PendingRadioMessage message)
    {
        if (!enableDebugLogs)
            return;

        Debug.Log(
            "[RadioPriority] QUEUED | " + $"Source={message.source} | " + $"Priority={message.priority}"
        );
    }
}
