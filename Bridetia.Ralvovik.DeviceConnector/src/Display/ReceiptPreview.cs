/*
 * Shows a receipt preview with two columns, description on the left and amount on the right, in
 * one or two ListViews, or instead a plain two-line text. The constructor builds an item list and
 * a payment list, each with its own two-column GridView, and places them in a grid according to
 * the preview type. AddContent turns each ReceiptPreviewLine into a row and sends it to a list by
 * its Area. SetStyle applies fonts, colours and margins, and it fixes the margin total that both
 * SizeChanged handlers subtract before sizing columns. SetText replaces the whole content with a
 * single TextBlock.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bridetia.Ralvovik.DeviceConnector.Display
{
    public class ReceiptPreview : UserControl
    {
        /// <summary>
        /// Two star-sized rows, weighted 0.4 and 0.6 to start, in one column; in Table layout row 0
        /// holds payments and row 1 holds items.
        /// </summary>
        Grid _mainGrid;

        GridView _itemView;
        ListView _itemList;

        GridView _paymentView;
        ListView _paymentList;

        TextBlock _block;

        /// <summary>
        /// Horizontal space subtracted from a width before columns are sized: twice the sum of
        /// margin and itemMargin from SetStyle, and zero until SetStyle runs.
        /// </summary>
        int _margin;
        /// <summary>
        /// Width share of each column by index, read by List_SizeChanged; keys 0 and 1 start at
        /// 0.5, so each column gets half the usable list width.
        /// </summary>
        Dictionary<int, double> _colWidth = new Dictionary<int, double>();

        //--------------------------------------------------------------------
        
        public ReceiptPreview(ReceiptPreviewType type)
        {
            // Resizing the whole control splits the width evenly between columns, while each list
            // also resizes its own columns by _colWidth in List_SizeChanged.
            SizeChanged += ReceiptPreview_SizeChanged;

            _colWidth.Add(0, 0.5);
            _colWidth.Add(1, 0.5);

            //Default = Split TextBlock
            _block = new TextBlock();

            //Item areas / columns
            _itemView = BuildReceiptView();
            _itemList = BuildReceiptList(_itemView);

            // Payment areas / columns
            _paymentView = BuildReceiptView();
            _paymentList = BuildReceiptList(_paymentView);

            _mainGrid = new Grid();
            _mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.4, GridUnitType.Star) });
            _mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.6, GridUnitType.Star) });
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Content = _mainGrid;

            // Roll shows only the item list; payment lines still go into _paymentList, but that
            // list is not placed in the grid. Table stacks payments above items.
            switch (type)
            {
                case ReceiptPreviewType.Roll:
                {
                    _mainGrid.Children.Add(_itemList);
                    Grid.SetRow(_itemList, 0);
                    // Spanning every row lets the item list use the full height.
                    Grid.SetRowSpan(_itemList, _mainGrid.RowDefinitions.Count);
                    break;
                }

                case ReceiptPreviewType.Table:
                {                    
                    _mainGrid.Children.Add(_paymentList);
                    Grid.SetRow(_paymentList, 0);
                    _mainGrid.Children.Add(_itemList);
                    Grid.SetRow(_itemList, 1);
                    break;
                }
            }
        }

        /// <summary>
        /// Heights are star weights relative to the other row, so 1 and 3 give a quarter and three
        /// quarters; row must be 0 or 1, or the indexer throws.
        /// </summary>
        public void SetRowHeight(int row, double height)
        {
            _mainGrid.RowDefinitions[row].Height = new GridLength(height, GridUnitType.Star);
        }

        /// <summary>
        /// Stores a column's share of the list width, such as 0.7 and 0.3. It takes effect on the
        /// next SizeChanged of a list, not at once.
        /// </summary>
        public void SetColumnWidth(int column, double width)
        {
            if (_colWidth.ContainsKey(column))
                _colWidth[column] = width;
            else
                _colWidth.Add(column, width);
        }

        public void AddContent(IEnumerable<ReceiptPreviewLine> lines)
        {
            foreach(var line in lines)
            {
                // The array is the row's data: the left column binds to [0] and the right column
                // to [1].
                string[] data = new string[] { line.Description, line.Amount };

                var listViewItem = new ListViewItem() { Content = data, Background = null, BorderBrush = null };

                if (!String.IsNullOrEmpty(line.Color))
                    listViewItem.Foreground = Helper.GetBrush(line.Color);

                // A Size of 0 or less keeps the font size from the style.
                if (line.Size > 0)
                    listViewItem.FontSize = line.Size;

                if (line.Bold)
                    listViewItem.FontWeight = FontWeights.Bold;

                // Lower-casing writes back into the caller's line object and makes the check below
                // case-insensitive, so "Payment" matches too.
                if (!String.IsNullOrEmpty(line.Area))
                    line.Area = line.Area.ToLower();

                // Only "payment" goes to the payment list; any other area, empty or null, goes to
                // the item list. Rows are appended, so callers clear first to replace the content.
                if (line.Area == "payment")
                    _paymentList.Items.Add(listViewItem);
                else
                    _itemList.Items.Add(listViewItem);
            }
        }

        public void Clear()
        {
            _itemList.Items.Clear();
            _paymentList.Items.Clear();
        }

        /// <summary>
        /// Selecting the first row gives ScrollIntoView an item to reach; the selection is then
        /// removed so no row stays highlighted. Only the item list scrolls, and an empty list is
        /// skipped.
        /// </summary>
        public void ScrollToBegin()
        {
            if (_itemList.Items.Count > 0)
            {
                _itemList.SelectedIndex = 0;
                _itemList.ScrollIntoView(_itemList.SelectedItem);
                _itemList.SelectedIndex = -1;
            }
        }

        public void ScrollToEnd()
        {
            if (_itemList.Items.Count > 0)
            {
                // The Count > 0 check keeps this index from becoming -1.
                _itemList.SelectedIndex = _itemList.Items.Count - 1;
                _itemList.ScrollIntoView(_itemList.SelectedItem);
                _itemList.SelectedIndex = -1;
            }
        }

        public void SetStyle(string font, string background, string foreground, int fontSize, int margin, int itemMargin)
        {
            // Both the list margin and the item margin apply on each side, so the sum is doubled:
            // margin 5 and itemMargin 3 give 16, and a 400-wide list then gets columns of (400 -
            // 16) * 0.5 = 192.
            _margin = (margin + itemMargin) * 2;

            //List styles
            Style listViewItemStyle = new Style(typeof(ListViewItem));
            // Stretching lets each cell fill its column, so the amount can align to the right
            // edge.
            listViewItemStyle.Setters.Add(new Setter(ListViewItem.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
                                               
            if (!String.IsNullOrEmpty(font))
                listViewItemStyle.Setters.Add(new Setter(ListViewItem.FontFamilyProperty, Helper.GetFont(font)));

            if (!String.IsNullOrEmpty(foreground))
                listViewItemStyle.Setters.Add(new Setter(ListViewItem.ForegroundProperty, Helper.GetBrush(foreground)));

            if (fontSize > 0)
                listViewItemStyle.Setters.Add(new Setter(ListViewItem.FontSizeProperty, Convert.ToDouble(fontSize)));

            // The item margin is applied left and right only.
            if (itemMargin > 0)
                listViewItemStyle.Setters.Add(new Setter(ListViewItem.MarginProperty, new Thickness(itemMargin, 0, itemMargin, 0)));

            _itemList.ItemContainerStyle = listViewItemStyle;
            _paymentList.ItemContainerStyle = listViewItemStyle;

            // Column header
            Style viewHeaderStyle = new Style(typeof(GridViewColumnHeader));
            // Column headers are hidden, so only the rows show.
            viewHeaderStyle.Setters.Add(new Setter(GridViewColumnHeader.VisibilityProperty, Visibility.Collapsed));
         
            _itemView.ColumnHeaderContainerStyle = viewHeaderStyle;
            _paymentView.ColumnHeaderContainerStyle = viewHeaderStyle;

            //Split TextBlock
            if (_block != null)
            {
                Style blockStyle = new Style();
                blockStyle.TargetType = typeof(TextBlock);
                blockStyle.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(5)));
                blockStyle.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center));
                blockStyle.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));

                if (!String.IsNullOrEmpty(font))
                    blockStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Helper.GetFont(font)));

                if (!String.IsNullOrEmpty(foreground))
                    blockStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Helper.GetBrush(foreground)));

                if (fontSize > 0)
                    blockStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, Convert.ToDouble(fontSize)));

                _block.Style = blockStyle;
            }

            // Whole list
            Style listStyle = new Style(typeof(ListView));
            // Scrollbars are hidden; code moves the view through ScrollToBegin and ScrollToEnd.
            listStyle.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden));
            listStyle.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden));
            
            if (!String.IsNullOrEmpty(background))
                listStyle.Setters.Add(new Setter(ListView.BackgroundProperty, Helper.GetBrush(background)));

            // The lists' own margin from BuildReceiptList would win over the style's, so it gives
            // way to the requested one.
            _itemList.ClearValue(ListView.MarginProperty);
            _paymentList.ClearValue(ListView.MarginProperty);

            if (margin > 0)
                listStyle.Setters.Add(new Setter(ListView.MarginProperty, new Thickness(margin)));


            // Stored under the ListView type as its key, this becomes an implicit style for both
            // lists inside this control.
            Resources.Add(typeof(ListView), listStyle);
        }

        /// <summary>
        /// Replaces the grid with the TextBlock as Content, with the two lines joined by a newline;
        /// the lists stay in _mainGrid but are no longer shown.
        /// </summary>
        public void SetText(string line1, string line2)
        {
            if (_block != null)
            {
                _block.Text = line1 + "\n" + line2;
                Content = _block;
            }
        }

        //--------------------------------------------------------------------
        
        private void ReceiptPreview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Splits the control's width evenly and ignores _colWidth: with 2 columns, a width of
            // 400 and _margin 16, each column gets 192.
            foreach (GridViewColumn column in _itemView.Columns)
                column.Width = (ActualWidth - _margin) / _itemView.Columns.Count;

            foreach (GridViewColumn column in _paymentView.Columns)
                column.Width = (ActualWidth - _margin) / _paymentView.Columns.Count;
        }

        private void List_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The sender is one of the two lists, and its width and View give the columns; each
            // column index needs a _colWidth entry, or the lookup throws.
            ListView list = (sender as ListView);
            GridView view = (list.View as GridView);

            foreach (GridViewColumn column in view.Columns)
               column.Width = (list.ActualWidth - _margin) * _colWidth[view.Columns.IndexOf(column)];
        }

        private ListView BuildReceiptList(GridView view)
        {
            ListView list = new ListView();
            list.Margin = new Thickness(5, 0, 5, 0);
            list.BorderThickness = new Thickness(0);
            list.BorderBrush = Brushes.Transparent;
            // Not focusable, so the list never takes keyboard focus.
            list.Focusable = false;
            list.View = view;
            list.SizeChanged += List_SizeChanged;
            return list;
        }      

        /// <summary>
        /// Builds a view with two fixed-order columns whose cells bind to index [0] and [1] of each
        /// row's string array.
        /// </summary>
        private GridView BuildReceiptView()
        {
            GridView view = new GridView();
            view.AllowsColumnReorder = false;

            var leftColTemplate = new DataTemplate();
            var leftGridCol = new GridViewColumn();
            var leftCellTextBlock = new FrameworkElementFactory(typeof(TextBlock));       
            leftCellTextBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("[0]"));
            leftCellTextBlock.SetValue(TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            leftCellTextBlock.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

            leftColTemplate.VisualTree = leftCellTextBlock;
            leftGridCol.CellTemplate = leftColTemplate;
            view.Columns.Add(leftGridCol);

            var rightColTemplate = new DataTemplate();
            var rightGridCol = new GridViewColumn();
            var rightCellTextBlock = new FrameworkElementFactory(typeof(TextBlock));
            rightCellTextBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("[1]"));
            rightCellTextBlock.SetValue(TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            rightCellTextBlock.SetValue(TextBlock.MarginProperty, new Thickness(0, 0, 2, 0));

            rightColTemplate.VisualTree = rightCellTextBlock;
            rightGridCol.CellTemplate = rightColTemplate;
            view.Columns.Add(rightGridCol);

            return view;
        }
    }

    /// <summary>
    /// One receipt row as read from JSON: Area picks the list, Description and Amount fill the two
    /// columns, and Color, Size and Bold override the style for that row.
    /// </summary>
    public class ReceiptPreviewLine
    {
        [JsonInclude]
        public string Area { get; set; }

        [JsonInclude]
        public string Description { get; set; }

        [JsonInclude]
        public string Amount { get; set; }

        [JsonInclude]
        public string Color { get; set; }

        [JsonInclude]
        public int Size { get; set; }

        [JsonInclude]
        public bool Bold { get; set; }
    }
}
