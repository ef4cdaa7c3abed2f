using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Item mis en file d'attente pour exécution par le BackgroundService
/// </summary>
public class BackgroundTaskQueueItem
{
    /// <summary>
    /// ID de la tâche de fond
    /// </summary>
    public int TaskId { get; set; }

    /// <summary>
    /// Timestamp quand l'item a été enqueued
    /// </summary>
    public DateTime QueuedAt { get; set; }

    public BackgroundTaskQueueItem(int taskId)
    {
        TaskId = taskId;
        // The enqueue time is taken in UTC so the wait time measured on dequeue is consistent.
        QueuedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Queue thread-safe basée sur System.Threading.Channels pour les tâches de fond
/// </summary>
public class BackgroundTaskQueue : IBackgroundTaskQueue
{
    private readonly Channel<BackgroundTaskQueueItem> _channel;
    private readonly ILogger<BackgroundTaskQueue> _logger;

    public BackgroundTaskQueue(ILogger<BackgroundTaskQueue> logger)
    {
        _logger = logger;

        // Créer un channel borné (1000 items), l'écriture attend si la queue est pleine
        var options = new BoundedChannelOptions(capacity: 1000)
        {
            FullMode = BoundedChannelFullMode.Wait
        };

        // The channel has a fixed capacity of 1000; with Wait mode, writers are suspended rather
        // than items being dropped.
        _channel = Channel.CreateBounded<BackgroundTaskQueueItem>(options);

        _logger.LogInformation("[QUEUE] BackgroundTaskQueue initialized with max capacity 1000");
    }

    /// <summary>
    /// Ajoute un item à la queue
    /// </summary>
    public async ValueTask EnqueueAsync(BackgroundTaskQueueItem item)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));

        // When the queue is full this awaits until a reader frees a slot.
        await _channel.Writer.WriteAsync(item);

        _logger.LogDebug("[QUEUE] Task {TaskId} enqueued - Queue depth: {Depth}",
            item.TaskId, GetQueueDepth());
    }

    /// <summary>
    /// Récupère le prochain item de la queue
    /// </summary>
    public async ValueTask<BackgroundTaskQueueItem> DequeueAsync()
    {
        // Waits until an item is available; no cancellation token is passed, so this only ends
        // when an item arrives or the channel is completed.
        var item = await _channel.Reader.ReadAsync();

        _logger.LogDebug("[QUEUE] Task {TaskId} dequeued - Queued at: {QueuedAt}, Wait time: {WaitTime}ms",
            item.TaskId, item.QueuedAt, (DateTime.UtcNow - item.QueuedAt).TotalMilliseconds);

        return item;
    }

    /// <summary>
    /// Retourne la profondeur actuelle de la queue
    /// </summary>
    public int GetQueueDepth()
    {
        // A bounded channel reader supports Count; the value is a snapshot that can be stale as
        // soon as it returns.
        return _channel.Reader.Count;
    }
}
