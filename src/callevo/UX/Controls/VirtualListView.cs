/*
 * Displays a large list of ListViewItem objects through the WinForms virtual-mode ListView, which
 * asks for rows by index instead of storing them itself. A caller hands over the backing list with
 * SetVirtualItems or AddVirtualItems, and VirtualListSize is set from its count. For each row it
 * draws, the control raises RetrieveVirtualItem, answered from an index-keyed cache or from the
 * list. CacheVirtualItems widens the requested range by a buffer, prefills the cache, drops far
 * entries and records that range for GetVisibleRange and GetCurrentLetter. Letter jumps, text
 * search and a timer-driven smooth scroll all work on the same list by row index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace callevo.UX.Controls
{
    /// <summary>
    /// 가상화된 리스트뷰
    /// 대량의 아이템(수만 개)을 효율적으로 표시
    /// </summary>
    public class VirtualListView : ListView
    {
        /// <summary>
        /// Backing list indexed by row; SetVirtualItems stores the caller's list reference itself,
        /// so AddVirtualItems and ClearVirtualItems change that same list object.
        /// </summary>
        private List<ListViewItem>? _virtualItems;
        /// <summary>
        /// Maps row index to the same ListViewItem objects held in _virtualItems; it holds
        /// references, so a cached row shows later edits to that item.
        /// </summary>
        private readonly Dictionary<int, ListViewItem> _itemCache;
        /// <summary>
        /// Buffered range written by OnCacheVirtualItems; both stay 0 until the control first
        /// raises that event.
        /// </summary>
        private int _firstVisibleIndex;
        private int _lastVisibleIndex;

        // 스무스 스크롤 관련 ---
        private readonly System.Windows.Forms.Timer _smoothScrollTimer;
        /// <summary>
        /// Positions are rows kept as doubles so fractional steps add up between ticks; only the
        /// integer part is compared with the native scroll position.
        /// </summary>
        private double _targetScrollPosition;
        private double _currentScrollPosition;
        /// <summary>
        /// Each tick moves one tenth of the remaining distance, so the motion slows as it nears the
        /// target.
        /// </summary>
        private const int SMOOTH_SCROLL_STEPS = 10;
        /// <summary>
        /// Extra rows cached on each side of the range the control asks for.
        /// </summary>
        private const int BUFFER_SIZE = 5;

        // Windows API
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetScrollPos(IntPtr hWnd, int nBar, int nPos, bool bRedraw);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetScrollPos(IntPtr hWnd, int nBar);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// LVM_FIRST (0x1000) plus 20; wParam is the horizontal amount (zero here) and lParam the
        /// vertical amount in pixels.
        /// </summary>
        private const int LVM_SCROLL = 0x1000 + 20;

        /// <summary>
        /// Selects the vertical bar for GetScrollPos; the code treats that position as the top row
        /// index.
        /// </summary>
        private const int SB_VERT = 1;

        /// <summary>
        /// CreateGraphics would make the handle of a list on a hidden tab page, and Mono then never
        /// paints that list's column header; such a list is measured on this bitmap instead.
        /// </summary>
        private static readonly Bitmap MeasureSurface = new Bitmap(1, 1);

        public VirtualListView()
        {
            // 가상 모드 활성화
            VirtualMode = true;
            _itemCache = new Dictionary<int, ListViewItem>();

            // 스타일 설정
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // Details view is needed for the columns that AutoSizeColumns measures and resizes.
            FullRowSelect = true;
            GridLines = false;
            View = View.Details;

            // 스무스 스크롤 타이머 초기화
            _smoothScrollTimer = new System.Windows.Forms.Timer();
            // About 16 ms per tick, so the smooth scroll advances about sixty times a second.
            _smoothScrollTimer.Interval = 16; // ~60fps
            _smoothScrollTimer.Tick += OnSmoothScrollTick;

            // 이벤트 핸들러 연결
            RetrieveVirtualItem += OnRetrieveVirtualItem;
            // These three handlers are what supply rows, cache ranges and search results to the
            // virtual-mode control.
            CacheVirtualItems += OnCacheVirtualItems;
            SearchForVirtualItem += OnSearchForVirtualItem;
        }

        /// <summary>
        /// 가상 아이템 리스트 설정
        /// </summary>
        public void SetVirtualItems(List<ListViewItem> items)
        {
            _virtualItems = items;
            // A null list gives size 0, but _virtualItems is still set to null, so the lookups
            // below treat the list as absent.
            VirtualListSize = items?.Count ?? 0;
            // Old cache entries are dropped because the same index may now point at a different
            // item.
            _itemCache.Clear();

            Invalidate();
            
            // 컬럼 너비 자동 조정
            AutoSizeColumns();
        }
        
        /// <summary>
        /// 컬럼 너비 자동 조정
        /// </summary>
        public void AutoSizeColumns()
        {
            if (Columns.Count == 0 || _virtualItems == null || _virtualItems.Count == 0)
                return;
                
            // BeginUpdate holds redraws while each width changes, and the finally block ends the
            // update even if measuring throws.
            BeginUpdate();
            try
            {
                // 처음 몇 개 아이템을 기준으로 컬럼 너비 계산
                int sampleSize = Math.Min(100, _virtualItems.Count);
                
                // Worked example: header "Title" measuring 40 px gives 60; a sample text of 250 px
                // gives 260; the Name/Title clamp of 200 to 400 keeps 260.
                for (int col = 0; col < Columns.Count; col++)
                {
                    // 헤더 기본 너비
                    int maxWidth = 0;
                    
                    // 헤더 텍스트 너비 계산
                    using (Graphics g = IsHandleCreated ? CreateGraphics() : Graphics.FromImage(MeasureSurface))
                    {
                        SizeF headerSize = g.MeasureString(Columns[col].Text, Font);
                        maxWidth = (int)headerSize.Width + 20; // 패딩 추가
                    }
                    
                    // 샘플 아이템들을 확인하여 최대 너비 찾기
                    for (int i = 0; i < sampleSize; i++)
                    {
                        // Rows with fewer subitems than this column index are skipped for it.
                        if (_virtualItems[i].SubItems.Count > col)
                        {
                            string text = col == 0 ? _virtualItems[i].Text : _virtualItems[i].SubItems[col].Text;
                            // A new Graphics is taken for every sampled row, up to 100 per column.
                            using (Graphics g = IsHandleCreated ? CreateGraphics() : Graphics.FromImage(MeasureSurface))
                            {
                                SizeF textSize = g.MeasureString(text ?? "", Font);
                                maxWidth = Math.Max(maxWidth, (int)textSize.Width + 10);
                            }
                        }
                    }
                    
                    // 최소/최대 너비 제한
                    if (Columns[col].Text == "#")
                    {
                        // Only an exact "#" header matches here; the other tests are
                        // case-sensitive substrings checked in order, so "Album Title" falls in
                        // the 200 to 400 range.
                        Columns[col].Width = Math.Max(50, Math.Min(maxWidth, 80));
                    }
                    else if (Columns[col].Text.Contains("Name") || Columns[col].Text.Contains("Title"))
                    {
                        Columns[col].Width = Math.Max(200, Math.Min(maxWidth, 400));
                    }
                    else if (Columns[col].Text.Contains("Artist") || Columns[col].Text.Contains("Album"))
                    {
                        Columns[col].Width = Math.Max(150, Math.Min(maxWidth, 300));
                    }
                    else
                    {
                        Columns[col].Width = Math.Max(80, Math.Min(maxWidth, 200));
                    }
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// 아이템 추가
        /// </summary>
        public void AddVirtualItems(IEnumerable<ListViewItem> items)
        {
            // The list is created on first add when none was set.
            if (_virtualItems == null)
                _virtualItems = new List<ListViewItem>();

            // Appending keeps every existing index pointing at the same item, so the cache is left
            // as it is.
            _virtualItems.AddRange(items);
            VirtualListSize = _virtualItems.Count;
            Invalidate();
        }

        /// <summary>
        /// 아이템 모두 제거
        /// </summary>
        public void ClearVirtualItems()
        {
            // This also empties the caller's list when it came through SetVirtualItems.
            _virtualItems?.Clear();
            _itemCache.Clear();
            VirtualListSize = 0;
            Invalidate();
        }

        /// <summary>
        /// 현재 아이템 리스트 반환
        /// </summary>
        public List<ListViewItem>? GetVirtualItems()
        {
            // Returns the live list; changes made through it do not update VirtualListSize or the
            // cache.
            return _virtualItems;
        }

        /// <summary>
        /// 특정 인덱스의 아이템 반환
        /// </summary>
        public ListViewItem? GetVirtualItem(int index)
        {
            if (_virtualItems != null && index >= 0 && index < _virtualItems.Count)
                return _virtualItems[index];
            return null;
        }

        /// <summary>
        /// 스무스 스크롤로 특정 아이템으로 이동
        /// </summary>
        public void SmoothScrollToItem(int index)
        {
            // Out-of-range indexes do nothing and the timer is not started.
            if (_virtualItems == null || index < 0 || index >= _virtualItems.Count)
                return;

            // 먼저 해당 아이템이 보이도록 스크롤
            EnsureVisible(index);

            // 목표 위치 설정
            _targetScrollPosition = index;
            
            // 현재 스크롤 위치 가져오기
            _currentScrollPosition = GetScrollPos(Handle, SB_VERT);
            
            // 스무스 스크롤 시작
            _smoothScrollTimer.Start();
        }

        /// <summary>
        /// 특정 문자로 시작하는 아이템으로 점프
        /// </summary>
        public void JumpToLetter(char letter)
        {
            if (_virtualItems == null)
                return;

            // Stays -1 when nothing matches, in which case scroll and selection are left
            // unchanged.
            int targetIndex = -1;

            // '#' 특수 문자 처리
            if (letter == '#')
            {
                // 숫자나 특수문자로 시작하는 곳 찾기
                for (int i = 0; i < _virtualItems.Count; i++)
                {
                    // Null or empty text yields ' ', which is not a letter, so such items match
                    // '#'.
                    var firstChar = _virtualItems[i].Text?.FirstOrDefault() ?? ' ';
                    if (!char.IsLetter(firstChar))
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }
            else
            {
                // Both sides are upper-cased, so the match ignores case.
                char upperLetter = char.ToUpper(letter);

                // 해당 문자로 시작하는 첫 번째 아이템 찾기
                for (int i = 0; i < _virtualItems.Count; i++)
                {
                    var firstChar = _virtualItems[i].Text?.FirstOrDefault() ?? ' ';
                    if (char.ToUpper(firstChar) == upperLetter)
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            if (targetIndex >= 0)
            {
                EnsureVisible(targetIndex);
                // Selection is replaced by the single matched row before focus moves to it.
                SelectedIndices.Clear();
                SelectedIndices.Add(targetIndex);
                FocusedItem = _virtualItems[targetIndex];
                Invalidate();
            }
        }

        /// <summary>
        /// 스무스 스크롤 타이머 이벤트
        /// </summary>
        private void OnSmoothScrollTick(object? sender, EventArgs e)
        {
            double distance = _targetScrollPosition - _currentScrollPosition;
            
            // The animation ends once less than one row remains.
            if (Math.Abs(distance) < 1)
            {
                _smoothScrollTimer.Stop();
                return;
            }

            // 남은 거리에 비례한 감속 이동
            double step = distance / SMOOTH_SCROLL_STEPS;
            // Worked example: target 100 from 0 moves to 10, then 19 (step 9), then 27.1, and so
            // on.
            _currentScrollPosition += step;

            // 스크롤 위치 업데이트
            int rowDelta = (int)_currentScrollPosition - GetScrollPos(Handle, SB_VERT);
            if (rowDelta != 0 && VirtualListSize > 0)
            {
                // Row 0's height is used for every row to turn the row delta into pixels.
                int rowHeight = GetItemRect(0).Height;
                SendMessage(Handle, LVM_SCROLL, IntPtr.Zero, (IntPtr)(rowDelta * rowHeight));
            }
            Invalidate();
        }

        /// <summary>
        /// 가상 아이템 요청 처리
        /// </summary>
        private void OnRetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
        {
            // 캐시에 있으면 사용
            if (_itemCache.ContainsKey(e.ItemIndex))
            {
                // A cache hit returns the stored reference without a range check.
                e.Item = _itemCache[e.ItemIndex];
                return;
            }

            // 실제 아이템 리스트에서 가져오기
            if (_virtualItems != null && e.ItemIndex >= 0 && e.ItemIndex < _virtualItems.Count)
            {
                e.Item = _virtualItems[e.ItemIndex];
                _itemCache[e.ItemIndex] = e.Item;
            }
            else
            {
                // Indexes outside the list still get an empty item, since the control needs an
                // item for each index it asks for.
                e.Item = new ListViewItem("");
            }
        }

        /// <summary>
        /// 캐시 관리
        /// </summary>
        private void OnCacheVirtualItems(object? sender, CacheVirtualItemsEventArgs e)
        {
            _firstVisibleIndex = Math.Max(0, e.StartIndex - BUFFER_SIZE);
            // Worked example: StartIndex 40 and EndIndex 60 with 1000 rows give 35 to 65; with
            // size 0 the upper bound is -1 and no row is cached.
            _lastVisibleIndex = Math.Min(VirtualListSize - 1, e.EndIndex + BUFFER_SIZE);

            // 필요한 아이템 미리 캐시
            if (_virtualItems != null)
            {
                for (int i = _firstVisibleIndex; i <= _lastVisibleIndex; i++)
                {
                    // The Count check covers a list shorter than VirtualListSize.
                    if (!_itemCache.ContainsKey(i) && i < _virtualItems.Count)
                    {
                        _itemCache[i] = _virtualItems[i];
                    }
                }
            }

            // 화면에서 멀리 떨어진 캐시 항목 제거
            var keysToRemove = new List<int>();
            // Keys are gathered first because the dictionary cannot be changed while being
            // enumerated; with range 35 to 65, keys above 165 are removed.
            foreach (var key in _itemCache.Keys)
            {
                if (key < _firstVisibleIndex - 100 || key > _lastVisibleIndex + 100)
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _itemCache.Remove(key);
            }
        }

        /// <summary>
        /// 검색 처리
        /// </summary>
        private void OnSearchForVirtualItem(object? sender, SearchForVirtualItemEventArgs e)
        {
            if (_virtualItems == null)
                return;

            // Matching is a case-insensitive substring test, not a prefix test; a null search text
            // becomes empty and matches the first item with non-null text.
            string searchText = e.Text?.ToLower() ?? "";
            int startIndex = e.StartIndex;

            // 시작 위치부터 검색
            if (e.Direction == System.Windows.Forms.SearchDirectionHint.Down)
            {
                // Searching down starts at StartIndex itself; with no match, e.Index is left
                // unchanged.
                for (int i = startIndex; i < _virtualItems.Count; i++)
                {
                    if (_virtualItems[i].Text?.ToLower().Contains(searchText) == true)
                    {
                        e.Index = i;
                        return;
                    }
                }
            }
            else
            {
                // Searching up runs from StartIndex back to row 0.
                for (int i = startIndex; i >= 0; i--)
                {
                    if (_virtualItems[i].Text?.ToLower().Contains(searchText) == true)
                    {
                        e.Index = i;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// 현재 보이는 아이템 범위 가져오기
        /// </summary>
        public (int firstVisible, int lastVisible) GetVisibleRange()
        {
            // This is the buffered range, so it can reach five rows beyond what is on screen on
            // each side.
            return (_firstVisibleIndex, _lastVisibleIndex);
        }

        /// <summary>
        /// 현재 화면에 보이는 첫 번째 아이템의 첫 글자
        /// </summary>
        public char? GetCurrentLetter()
        {
            if (_virtualItems == null || _virtualItems.Count == 0)
                return null;

            // The first buffered row can sit up to five rows above the top visible row.
            var item = GetVirtualItem(_firstVisibleIndex);
            if (item == null)
                return null;

            // 숫자나 특수문자로 시작하는 경우 '#' 반환
            var firstChar = item.Text?.FirstOrDefault() ?? ' ';
            // Digits, symbols and empty text all report '#', matching the grouping that
            // JumpToLetter uses.
            if (!char.IsLetter(firstChar))
                return '#';

            return char.ToUpper(firstChar);
        }

        /// <summary>
        /// 특정 인덱스 아이템만 갱신
        /// </summary>
        public void RefreshItem(int index)
        {
            // Removing the entry makes the next RetrieveVirtualItem read the row from the list
            // again.
            if (_itemCache.ContainsKey(index))
            {
                _itemCache.Remove(index);
            }

            // 해당 아이템만 다시 그리기
            RedrawItems(index, index, true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before disposal so no further tick reaches the disposed
                // control.
                _smoothScrollTimer?.Stop();
                _smoothScrollTimer?.Dispose();
                _virtualItems = null;
                _itemCache?.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
