/*
 * Runs message search for a page. Each non-blank Query value is pushed into a subject and turned
 * into a score-descending search request, and the results of the newest search replace Messages on
 * the UI thread. Setting SelectedMessage pushes the item into a second subject, which loads its
 * body through the searcher and writes it into the message selected when the result arrives. The
 * protected parameterless constructor builds neither subscription, so in that mode only the list
 * and the properties work.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.Indexing;
using ixvoTra.Sync.UI.Extensions;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Micro;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

[SuppressMessage("Resharper", "PropertyCanBeMadeInitOnly.Global")]
internal partial class MessageSearchViewModel : PageViewModel
{
    private readonly IPageSwitcherService                                pageSwitcherService;
    private Subject<string>                                              QuerySubject { get; } = new();
    private Subject<MessageItemViewModel>                                MessageBodySubject { get; } = new();
    public  ObservableCollection<MessageItemViewModel>                   Messages { get; } = new();

    private MessageItemViewModel _selectedMessage = new();
    public MessageItemViewModel SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            SetProperty(ref _selectedMessage, value);
            // Setting null updates the property but pushes nothing. It starts no load and does not
            // cancel a pending one; the null check in the body subscriber then drops that pending
            // result.
            if (value is not null)
            {
                MessageBodySubject.OnNext(value);
            }
        }
    }

    public override                        string Name => "MessageSearchPage";
    
    protected MessageSearchViewModel()
    {
        
    }

    public MessageSearchViewModel(ISearcherFactory                              searcherFactory,
                                  IServiceProvider                              serviceProvider,
                                  IPageSwitcherService                          pageSwitcherService,
                                  ILogger<MessageSearchViewModel> logger)
    {
        this.pageSwitcherService = pageSwitcherService;
        
        // Each query becomes a request sorted by score, highest first. Retry resubscribes after a
        // failed search, so one error does not end query handling. Only MessageSearchResponseItem
        // entries are kept from each result, and items of other types are dropped.
        QuerySubject
           .Select(query => new MessageSearchQueryInput
                            {
                                 Text       = query,
                                 SortField  = "score",
                                 SortOrder  = SortOrder.Desc
                            })
           .SwitchSelect(query => Observable.FromAsync(() => searcherFactory.GetMessageSearcher().SearchByQuery(query)))
           .Retry()
           .Select(result => result.Items.OfType<MessageSearchResponseItem>())
           // Results arrive on a pool thread; Messages is bound to the view, so it is changed on the
           // UI thread.
           .Subscribe(result => Dispatcher.UIThread.Post(() =>
                      {
                          // The list is replaced, not merged. Each batch clears it and adds one
                          // view model per hit, built through the service provider with the path,
                          // subject and storage id as constructor arguments.
                          Messages.Clear();
                          foreach (var item in result.Select(item =>
                                                                 ActivatorUtilities.CreateInstance<MessageItemViewModel>(serviceProvider,
                                                                                                                         item.Path,
                                                                                                                         item.MessageSubject,
                                                                                                                         item.StorageId)))
                          {
                              Messages.Add(item);
                          }
                      }));

        // Selecting another message drops the pending load for the previous one. A failed load is
        // caught inside its own inner observable, so later selections still load, and its item
        // stops loading.
        MessageBodySubject.SwitchSelect(vm =>
                                 {
                                     return Observable.FromAsync(()=>
                                                                 {
                                                                     // IsLoading is set inside the deferred factory, so
                                                                     // an item is marked as loading only once its load
                                                                     // has actually started.
                                                                     vm.IsLoading = true;
                                                                     return searcherFactory.GetMessageSearcher().GetMessage(vm.StorageId, vm.Path, null);
                                                                 })
                                                      .Catch<MessageDto, Exception>(ex =>
                                                                                    {
                                                                                        logger.Error(ex);
                                                                                        Dispatcher.UIThread.Post(() => vm.IsLoading = false);
                                                                                        return Observable.Empty<MessageDto>();
                                                                                    });
                                 })
                          .Subscribe(dto => Dispatcher.UIThread.Post(() =>
                                     {
                                         // The body goes to the current selection rather than to
                                         // vm. If the selection has been set to null since the
                                         // load began, the result is dropped.
                                         if (_selectedMessage is null)
                                         {
                                             return;
                                         }

                                         // A blank body leaves the item's existing body in place,
                                         // but IsLoading is still turned off.
                                         if (!string.IsNullOrWhiteSpace(dto.Body))
                                         {
                                             _selectedMessage.Body = dto.Body;
                                         }
                                         _selectedMessage.IsLoading = false;
                                     }));
    }

    private string _query = string.Empty;

    /// <summary>
    /// Blank or whitespace-only text is stored and shown but not searched, so the previous results
    /// stay until ClearQuery empties the list.
    /// </summary>
    public string Query
    {
        get => _query;
        set
        { 
            SetProperty(ref _query, value);
            if (string.IsNullOrWhiteSpace(_query))
            {
                return;
            }
            QuerySubject.OnNext(_query);
        }
    }

    [RelayCommand]
    private void GoToStoragesView()
    {
        pageSwitcherService.SwitchPage<StoragesViewModel>();
    }
    
    [RelayCommand]
    private void ClearQuery()
    {
        // An empty Query pushes nothing into the search pipeline, so the list has to be cleared
        // here. A search already in flight is not cancelled and can refill the list when it
        // completes.
        Query = string.Empty;
        Messages.Clear();
    }
}
