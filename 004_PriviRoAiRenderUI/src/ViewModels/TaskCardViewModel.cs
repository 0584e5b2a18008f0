using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>
/// One card of the task list, filled from the stored record and kept current by progress reports.
/// </summary>
public sealed class TaskCardViewModel : ViewModelBase
{
    private GenerationTaskState _state = GenerationTaskState.Preparing;
    private IReadOnlyList<GenerationResult> _results = Array.Empty<GenerationResult>();
    private ImageSource? _thumbnail;
    /// <summary>
    /// Set once the card leaves the list; later reports no longer change it.
    /// </summary>
    private bool _isStopped;

    public TaskCardViewModel(string taskId)
    {
        TaskId = taskId ?? throw new ArgumentNullException(nameof(taskId));
    }

    public string TaskId { get; }

    /// <summary>
    /// The first eight characters of the id, the form used in status messages.
    /// </summary>
    public string ShortId => TaskId.Length > 8 ? TaskId.Substring(0, 8) : TaskId;

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public bool IsVideo { get; set; }

    public string PromptText { get; private set; } = string.Empty;

    public string? InputPath { get; private set; }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    public IReadOnlyList<GenerationResult> Results
    {
        get => _results;
        private set => SetProperty(ref _results, value);
    }

    /// <summary>
    /// The first result's file; only read when there are no results, so it is then null.
    /// </summary>
    public string? ResultPath => Results.FirstOrDefault()?.MediaPath;

    public GenerationTaskState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(CanDelete));
            }
        }
    }

    public bool CanDelete => State is GenerationTaskState.Completed or GenerationTaskState.Failed or GenerationTaskState.Cancelled;

    public string StateText => State switch
    {
        GenerationTaskState.Preparing => "准备输入",
        GenerationTaskState.Uploading => "正在提交",
        GenerationTaskState.Queued => "排队中",
        GenerationTaskState.Generating => "生成中",
        GenerationTaskState.Downloading => "正在保存结果",
        GenerationTaskState.Completed => "已完成",
        GenerationTaskState.Failed => "失败",
        GenerationTaskState.CancelRequested => "正在取消",
        GenerationTaskState.Cancelled => "已取消",
        GenerationTaskState.TimedOut => "已超时",
        _ => State.ToString()
    };

    public void ApplyRecord(GenerationTaskRecord record)
    {
        if (_isStopped || record is null)
        {
            return;
        }

        CreatedAtUtc = record.CreatedAtUtc;
        IsVideo = record.MediaType == GenerationMediaType.Video;
        PromptText = record.Prompt ?? string.Empty;
        InputPath = record.InputPath;
        Results = record.Results?.ToArray() ?? Array.Empty<GenerationResult>();
        State = record.State;
        // The input is read once into memory, so the card still has a picture if the file goes.
        if (Thumbnail is null && !string.IsNullOrWhiteSpace(InputPath) && File.Exists(InputPath))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 320;
                image.UriSource = new Uri(Path.GetFullPath(InputPath), UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                Thumbnail = image;
            }
            catch (Exception)
            {
                // A thumbnail is optional; an unreadable input leaves none.
            }
        }
    }

    public void ApplyProgress(TaskProgress progress)
    {
        if (_isStopped || progress is null)
        {
            return;
        }

        State = progress.State;
    }

    public void RequestStopOperations()
    {
        _isStopped = true;
    }
}
