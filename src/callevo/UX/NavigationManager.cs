/*
 * Keeps the current tab and browser-style history in two stacks. Navigating to a new tab pushes
 * the current one onto the back stack and empties the forward stack, while back and forward move
 * the current tab between the stacks. Listeners can veto a direct navigation through TabRequested
 * before any state changes, and TabChanged reports each completed move. NavigateToTab caps the
 * back stack at twenty entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace callevo.UX
{
    /// <summary>
    /// Manages navigation between tabs with back/forward history
    /// </summary>
    public class NavigationManager : INavigationManager
    {
        /// <summary>
        /// The top is the most recently left tab; the forward stack's top is the next tab to return
        /// to.
        /// </summary>
        private readonly Stack<NavigationTab> _backStack;
        private readonly Stack<NavigationTab> _forwardStack;
        private NavigationTab _currentTab;
        private const int MaxHistorySize = 20;

        public event EventHandler<NavigationEventArgs> TabChanged;
        public event EventHandler<NavigationEventArgs> TabRequested;

        public NavigationTab CurrentTab => _currentTab;
        public bool CanNavigateBack => _backStack.Count > 0;
        public bool CanNavigateForward => _forwardStack.Count > 0;

        public NavigationManager()
        {
            _backStack = new Stack<NavigationTab>();
            _forwardStack = new Stack<NavigationTab>();
            _currentTab = NavigationTab.NowPlaying;
        }

        public void NavigateToTab(NavigationTab tab)
        {
            // Re-selecting the current tab changes nothing and raises neither event.
            if (_currentTab == tab)
                return;

            // Check if change is allowed
            var preEventArgs = new NavigationEventArgs
            {
                FromTab = _currentTab,
                ToTab = tab,
                CanCancel = true
            };

            TabRequested?.Invoke(this, preEventArgs);

            // A TabRequested handler sets Cancel to stop the move. At this point the history and
            // current tab are still untouched.
            if (preEventArgs.Cancel)
                return;

            // Update history
            if (_currentTab != tab)
            {
                _backStack.Push(_currentTab);

                // Limit history size
                if (_backStack.Count > MaxHistorySize)
                {
                    // ToArray lists newest first, so Take keeps the twenty newest and Reverse puts
                    // them oldest first for re-pushing. With 21 entries the oldest is dropped and
                    // order is preserved.
                    var items = _backStack.ToArray().Take(MaxHistorySize).Reverse().ToArray();
                    _backStack.Clear();
                    foreach (var item in items)
                        _backStack.Push(item);
                }
            }

            // Clear forward stack when navigating to new tab
            _forwardStack.Clear();

            var previousTab = _currentTab;
            _currentTab = tab;

            TabChanged?.Invoke(this, new NavigationEventArgs
            {
                FromTab = previousTab,
                ToTab = tab,
                Message = $"Navigated to {GetTabDisplayName(tab)}"
            });
        }

        /// <summary>
        /// Back and forward do not raise TabRequested, so they cannot be vetoed, and they leave the
        /// other stack's remaining entries in place.
        /// </summary>
        public void NavigateBack()
        {
            if (!CanNavigateBack)
                return;

            var previousTab = _backStack.Pop();
            _forwardStack.Push(_currentTab);

            var currentTab = _currentTab;
            _currentTab = previousTab;

            TabChanged?.Invoke(this, new NavigationEventArgs
            {
                FromTab = currentTab,
                ToTab = previousTab,
                Message = $"Navigated back to {GetTabDisplayName(previousTab)}"
            });
        }

        public void NavigateForward()
        {
            if (!CanNavigateForward)
                return;

            var nextTab = _forwardStack.Pop();
            _backStack.Push(_currentTab);

            var currentTab = _currentTab;
            _currentTab = nextTab;

            TabChanged?.Invoke(this, new NavigationEventArgs
            {
                FromTab = currentTab,
                ToTab = nextTab,
                Message = $"Navigated forward to {GetTabDisplayName(nextTab)}"
            });
        }

        /// <summary>
        /// The current tab is kept; only the stacks are emptied.
        /// </summary>
        public void ClearHistory()
        {
            _backStack.Clear();
            _forwardStack.Clear();
        }

        /// <summary>
        /// Returns the oldest back entry first, then the current tab, then forward entries nearest
        /// first. For example, after NowPlaying→Queue→Library and one Back, the list is NowPlaying,
        /// Queue, Library.
        /// </summary>
        public List<NavigationTab> GetNavigationHistory()
        {
            var history = new List<NavigationTab>();
            history.AddRange(_backStack.Reverse());
            history.Add(_currentTab);
            history.AddRange(_forwardStack);
            return history;
        }

        private static string GetTabDisplayName(NavigationTab tab)
        {
            return tab switch
            {
                NavigationTab.NowPlaying => "Now Playing",
                NavigationTab.Queue => "Queue",
                NavigationTab.Playlists => "Playlists",
                NavigationTab.Library => "Library",
                NavigationTab.Settings => "Settings",
                _ => tab.ToString()
            };
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationTab FromTab { get; set; }
        public NavigationTab ToTab { get; set; }
        public bool CanCancel { get; set; }
        public bool Cancel { get; set; }
        public string Message { get; set; }
    }
}
