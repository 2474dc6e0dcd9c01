/*
 * Holds one message entry for binding. Path, Subject and StorageId are plain properties that the
 * constructor sets, while Body and IsLoading raise change notifications so the view sees updates
 * to them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ixvoTra.Sync.UI.ViewModels.Micro;

internal partial class MessageItemViewModel : ViewModelBase
{
    public string Path { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;

    [ObservableProperty]
    private string _body;

    [ObservableProperty]
    private bool _isLoading;

    public MessageItemViewModel()
    {

    }

    public MessageItemViewModel(string path, string subject, Guid storageId)
    {
        Path = path;
        Subject = subject;
        StorageId = storageId;
    }

    public Guid StorageId { get; set; }
}
