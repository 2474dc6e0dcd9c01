/*
 * Searches folders as the user types and fills a bound list with the results. Each non-blank query
 * is pushed into a subject. The pipeline built in the constructor turns each query into a search
 * input and runs the folder searcher asynchronously. It then posts the results to the UI thread,
 * where they replace the list.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.UI.Extensions;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Micro;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ixvoTra.Sync.UI.ViewModels.Pages
{
    internal partial class FolderSearchViewModel : PageViewModel
    {
        private readonly IPageSwitcherService pageSwitcherService;

        public override string Name => "FolderSearchPage";

        private string _query = string.Empty;

        /// <summary>
        /// Gets or sets query.
        /// </summary>
        public string Query
        {
            get => _query;

            set
            {
                SetProperty(ref _query, value);
                // The list is emptied on every set. A blank or whitespace query stops here, so it
                // leaves the list empty and starts no search.
                Folders.Clear();

                if (string.IsNullOrWhiteSpace(_query))
                {
                    return;
                }

                this.QuerySubject.OnNext(_query);
            }
        }

        private Subject<string> QuerySubject { get; } = new();

        public ObservableCollection<LocationItemViewModel> Folders { get; } = [];

        [RelayCommand]
        private void GoToStoragesView()
        {
            this.pageSwitcherService.SwitchPage<StoragesViewModel>();
        }

        [RelayCommand]
        private void ClearQuery()
        {
            Query = string.Empty;
        }

        /// <summary>
        /// No pipeline is built and the page switcher stays unset.
        /// </summary>
        protected FolderSearchViewModel()
        {

        }

        public FolderSearchViewModel(ISearcherFactory searcherFactory, IPageSwitcherService pageSwitcherService, IServiceProvider serviceProvider)
        {
            this.pageSwitcherService = pageSwitcherService;

            // Retry resubscribes to QuerySubject after a failed search, so later queries still
            // run; the failing query is not repeated.
            this.QuerySubject
                .Select(query => new FolderSearchQueryInput { Query = query })
                .SwitchSelect(query => Observable.FromAsync(() => searcherFactory.GetFolderSearcher().SearchByQuery(query)))
                .Retry()
                // Results arrive on a pool thread; Folders is bound to the view, so it is changed on
                // the UI thread.
                .Subscribe(result => Dispatcher.UIThread.Post(() =>
                {
                    this.Folders.Clear();
                    // Each result item becomes a LocationItemViewModel created through the service
                    // provider, with the item passed as an extra constructor argument.
                    foreach (LocationItemViewModel folder in result.Items.Select(folder => ActivatorUtilities.CreateInstance<LocationItemViewModel>(serviceProvider, folder)))
                    {
                        this.Folders.Add(folder);
                    }
                }));
        }
    }
}
