/*
 * Renders a server-interactive payment search page: a header with manual operation buttons, a
 * global search box, filters that can be shown or hidden, a results table and a pager. Filter and
 * search inputs only store their values in fields. LoadDataAsync then turns those fields into a
 * PaymentSearchRequest, awaits the search service and replaces the current page of items and the
 * total count. Searching, sorting, paging, the first render and each finished manual operation all
 * reload through that one method. Rendering is built by hand with RenderTreeBuilder, and helpers
 * wrapped in regions number their own frames from zero.
 */
using System.Globalization;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.WebApp.Services.Monitoring;
using CalvoRia.WebApp.Components.Shared;
using CalvoRia.SharedKernel.Contracts.Operations;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;

namespace CalvoRia.WebApp.Components.Pages.Payments
{
    [Microsoft.AspNetCore.Components.Route("/payments")]
    [PaymentSearch.InteractiveServerRenderMode]
    public class PaymentSearch : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IPaymentSearchService SearchService { get; set; } = default!;

        private string? _searchString;
        private bool _showFilters;
        private string? _sortColumn = "Date";

        private DateTime? _dateFrom;
        private DateTime? _dateTo;
        private PaymentStatusFilter _statusFilter = PaymentStatusFilter.All;

        private int _currentPage = 1;
        private int _pageSize = 25;

        private bool _loading;
        private List<PaymentSearchItem> _items = [];
        private int _totalCount;
        /// <summary>
        /// Rounds up so a partial last page still counts, for example 51 results at 25 per page
        /// gives 2.04, which becomes 3. With no results it is 0, and GoToPage then rejects every
        /// page.
        /// </summary>
        private int _totalPages => (int)Math.Ceiling((double)_totalCount / _pageSize);

        private const string DateFormat = "yyyy-MM-dd";
        private const string FilterLabelClass = "mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted";
        private const string FilterInputClass = "h-9 w-full rounded-md border border-border bg-surface px-3 text-sm text-text focus:outline-none focus:ring-2 focus:ring-ring";
        private const string CellClass = "px-4 py-2.5";

        /// <summary>
        /// The order here is the order of the select's options. Each text except "All Statuses"
        /// matches a display string that StatusBadgeVariant maps to a badge colour.
        /// </summary>
        private static readonly (PaymentStatusFilter Filter, string Text)[] StatusOptions =
        [
            (PaymentStatusFilter.All, "All Statuses"),
            (PaymentStatusFilter.Completed, "Completed"),
            (PaymentStatusFilter.Processing, "Processing"),
            (PaymentStatusFilter.NeedsAttention, "Needs Attention"),
        ];

        /// <summary>
        /// The first search runs with the defaults: no term, no dates, all statuses, sorted by
        /// Date, page 1.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// The single path to the search service, and it always sends the current field values.
        /// Because the await yields, Blazor can render once while _loading is true, which shows the
        /// spinner. If the search throws, _items and _totalCount keep their old values, but the
        /// finally still clears _loading.
        /// </summary>
        private async Task LoadDataAsync()
        {
            _loading = true;
            try
            {
                // DateOnly.FromDateTime drops any time of day from the picked dates. The sort
                // direction is always "Descending", so clicking a column never reverses the order.
                var request = new PaymentSearchRequest
                {
                    SearchTerm = _searchString,
                    DateFrom = _dateFrom.HasValue ? DateOnly.FromDateTime(_dateFrom.Value) : null,
                    DateTo = _dateTo.HasValue ? DateOnly.FromDateTime(_dateTo.Value) : null,
                    StatusFilter = _statusFilter,
                    SortColumn = _sortColumn,
                    SortDirection = "Descending",
                    Page = _currentPage,
                    PageSize = _pageSize,
                };

                var result = await SearchService.SearchAsync(request);

                _items = result.Items.ToList();
                _totalCount = result.TotalCount;
            }
            finally
            {
                _loading = false;
            }
        }

        private void ToggleFilters() => _showFilters = !_showFilters;

        /// <summary>
        /// Goes back to page 1 because new criteria can give fewer pages than the one currently
        /// shown.
        /// </summary>
        private async Task OnSearch()
        {
            _currentPage = 1;
            await LoadDataAsync();
        }

        /// <summary>
        /// Only Enter triggers a search. Other keys just let the oninput binder update
        /// _searchString.
        /// </summary>
        private async Task OnSearchKeyDown(KeyboardEventArgs args)
        {
            if (args.Key == "Enter")
            {
                await OnSearch();
            }
        }

        /// <summary>
        /// Ignores pages outside 1.._totalPages, so disabled arrows or stale buttons can't request
        /// a page beyond the results.
        /// </summary>
        private async Task GoToPage(int page)
        {
            if (page < 1 || page > _totalPages) return;
            _currentPage = page;
            await LoadDataAsync();
        }

        /// <summary>
        /// Goes back to page 1 because the old page number has no meaning under a new ordering.
        /// </summary>
        private async Task Sort(string column)
        {
            _sortColumn = column;
            _currentPage = 1;
            await LoadDataAsync();
        }

        /// <summary>
        /// Matches on exact display text. Any status not listed, including null, falls through to
        /// Neutral.
        /// </summary>
        private static Badge.BadgeVariant StatusBadgeVariant(string status) => status switch
        {
            "Completed" => Badge.BadgeVariant.Success,
            "Processing" => Badge.BadgeVariant.Info,
            "Needs Attention" => Badge.BadgeVariant.Warning,
            _ => Badge.BadgeVariant.Neutral,
        };

        /// <summary>
        /// The sequence numbers are fixed literals so the diff can match frames between renders.
        /// The card header and body go in as RenderFragments, so they render inside the Card
        /// component.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Payments - Telvonex Sync")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "space-y-5 pb-8");

            builder.OpenComponent<PageHeader>(4);
            builder.AddComponentParameter(5, "Title", "Payments");
            builder.AddComponentParameter(6, "Subtitle", "Search and track payment workflows");
            builder.CloseComponent();

            builder.OpenComponent<Card>(7);
            builder.AddComponentParameter(8, "Padded", false);
            builder.AddAttribute(9, "Header", (RenderFragment)RenderCardHeader);
            builder.AddAttribute(10, "Body", (RenderFragment)RenderCardBody);
            builder.CloseComponent();

            // The pager appears only when there is more than one page. This also keeps _totalPages
            // at 2 or more wherever the pager uses it.
            if (_totalCount > _pageSize)
            {
                builder.OpenRegion(11);
                RenderPager(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
        }

        private void RenderCardHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-wrap items-center justify-between gap-3 px-5 py-3");
            builder.AddMarkupContent(2, "<h2 class=\"text-base font-semibold text-text\">Payment Tracker</h2>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex flex-wrap items-center gap-2");

            // Each panel starts a server-side operation by name. Its OnCompleted reloads the table
            // with the current filters and page.
            RenderOperationPanel(builder, 5, "PaymentSync", "Sync Soltevik", "refresh-cw");
            builder.AddMarkupContent(6, "<div class=\"h-6 w-px shrink-0 bg-border-muted\"></div>");
            RenderOperationPanel(builder, 7, "ProcessAllPending", "Process All Pending", "play-circle");
            RenderOperationPanel(builder, 8, "BulkErpCreation", "ERP Creation", "database");
            RenderOperationPanel(builder, 9, "BulkFiscalization", "Fiscalization", "file-check");
            RenderOperationPanel(builder, 10, "BulkCompletion", "Completion", "check-circle");

            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "type", "text");
            builder.AddAttribute(13, "class", "h-9 w-56 rounded-md border border-border bg-surface px-3 text-sm text-text placeholder:text-text-faint focus:outline-none focus:ring-2 focus:ring-ring");
            builder.AddAttribute(14, "placeholder", "Global Search...");
            builder.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
            builder.AddAttribute(16, "value", BindConverter.FormatValue(_searchString));
            // The binder only stores the text. A search runs only on Enter or Apply Filters. It stores
            // on input: a change event comes after Enter's keydown, so Enter would search the old text.
            builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _searchString = value, _searchString));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenComponent<IconButton>(18);
            builder.AddComponentParameter(19, "Icon", _showFilters ? "funnel-x" : "funnel");
            builder.AddComponentParameter(20, "AriaLabel", "Toggle filters");
            builder.AddComponentParameter(21, "Size", Button.ButtonSize.Small);
            builder.AddComponentParameter(22, "Variant", _showFilters ? Button.ButtonVariant.Primary : Button.ButtonVariant.Ghost);
            builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFilters));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // The filter row sits in the card header under the toolbar, so toggling it does not
            // re-render the table body.
            if (_showFilters)
            {
                builder.OpenRegion(24);
                RenderFilters(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// The region gives each panel its own sequence space, so the same inner numbers 0 to 4 can
        /// be reused by all five calls without clashing.
        /// </summary>
        private void RenderOperationPanel(RenderTreeBuilder builder, int sequence, string operationType, string buttonText, string buttonIcon)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<ManualOperationPanel>(0);
            builder.AddComponentParameter(1, "OperationType", operationType);
            builder.AddComponentParameter(2, "ButtonText", buttonText);
            builder.AddComponentParameter(3, "ButtonIcon", buttonIcon);
            // The OperationResult is ignored. Any completion, whatever its outcome, triggers a
            // reload.
            builder.AddComponentParameter(4, "OnCompleted", EventCallback.Factory.Create<OperationResult>(this, _ => LoadDataAsync()));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Changing a date or the status only updates a field. Nothing is searched until Apply
        /// Filters or Enter calls OnSearch.
        /// </summary>
        private void RenderFilters(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "border-t border-border-muted bg-surface-sunken/30 px-5 py-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex flex-wrap items-end gap-3");

            RenderDateFilter(builder, 4, "From Date", _dateFrom, value => _dateFrom = value);
            RenderDateFilter(builder, 5, "To Date", _dateTo, value => _dateTo = value);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "min-w-[160px] flex-1");
            RenderFilterLabel(builder, 8, "Status");
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "class", FilterInputClass);
            builder.AddAttribute(11, "value", BindConverter.FormatValue(_statusFilter));
            // Binds on change, which a select raises as soon as an option is picked.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (PaymentStatusFilter value) => _statusFilter = value, _statusFilter));
            builder.SetUpdatesAttributeName("value");
            // Each option reuses sequences 13 to 15. The list is static, so positions line up on
            // every render.
            foreach (var (filter, text) in StatusOptions)
            {
                builder.OpenElement(13, "option");
                builder.AddAttribute(14, "value", filter);
                builder.AddContent(15, text);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<Button>(16);
            builder.AddComponentParameter(17, "Variant", Button.ButtonVariant.Primary);
            builder.AddComponentParameter(18, "Size", Button.ButtonSize.Medium);
            builder.AddComponentParameter(19, "LeadingIcon", "magnifying-glass");
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearch));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Apply Filters")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shared by both date pickers. The caller passes the current value and a setter lambda
        /// that writes the matching field.
        /// </summary>
        private void RenderDateFilter(RenderTreeBuilder builder, int sequence, string label, DateTime? value, Action<DateTime?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "min-w-[160px] flex-1");
            RenderFilterLabel(builder, 2, label);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "date");
            builder.AddAttribute(5, "class", FilterInputClass);
            // An HTML date input exchanges its value as yyyy-MM-dd. The invariant culture keeps
            // formatting and parsing independent of the server culture.
            builder.AddAttribute(6, "value", BindConverter.FormatValue(value, DateFormat, CultureInfo.InvariantCulture));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, DateFormat, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderFilterLabel(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", FilterLabelClass);
            builder.AddContent(2, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// While loading, only the spinner is rendered and the table is left out completely.
        /// </summary>
        private void RenderCardBody(RenderTreeBuilder builder)
        {
            if (_loading)
            {
                builder.OpenComponent<Loading>(0);
                builder.AddComponentParameter(1, "Label", "Loading...");
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "overflow-x-auto");
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "w-full text-sm");

            builder.OpenElement(6, "thead");
            builder.OpenElement(7, "tr");
            builder.AddAttribute(8, "class", "border-b border-border bg-surface-sunken/50 text-left text-xs font-medium uppercase tracking-wide text-text-muted");
            builder.OpenElement(9, "th");
            builder.AddAttribute(10, "class", "cursor-pointer select-none px-4 py-3");
            // Only the Date header is clickable, and it always sorts by "Date". The other headers
            // are static markup.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sort("Date")));
            builder.AddMarkupContent(12, "<span class=\"inline-flex items-center gap-1\">Date <span class=\"opacity-40\">↕</span></span>");
            builder.CloseElement();
            builder.AddMarkupContent(13,
                "<th class=\"px-4 py-3\">Account</th>" +
                "<th class=\"px-4 py-3 text-right\">Amount</th>" +
                "<th class=\"px-4 py-3\">Receipt Ref</th>" +
                "<th class=\"px-4 py-3\">Status</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "tbody");
            // Covers both null and empty lists, which show the empty state instead.
            if (_items?.Count > 0)
            {
                foreach (var item in _items)
                {
                    builder.OpenRegion(15);
                    RenderPaymentRow(builder, item);
                    builder.CloseRegion();
                }
            }
            else
            {
                builder.OpenElement(16, "tr");
                builder.OpenElement(17, "td");
                // Spans the five header columns so the empty state fills the whole row.
                builder.AddAttribute(18, "colspan", "5");
                builder.AddAttribute(19, "class", "py-8");
                builder.OpenComponent<EmptyState>(20);
                builder.AddComponentParameter(21, "IconName", "credit-card");
                builder.AddComponentParameter(22, "Title", "No payments");
                builder.AddComponentParameter(23, "Description", "No payments found matching your criteria.");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Clicking anywhere on a row opens /payments/{Id}. The lambda captures this row's item.
        /// </summary>
        private void RenderPaymentRow(RenderTreeBuilder builder, PaymentSearchItem item)
        {
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", "cursor-pointer border-b border-border-muted transition-colors hover:bg-surface-sunken/30");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/payments/" + item.Id)));

            builder.OpenElement(3, "td");
            builder.AddAttribute(4, "class", $"{CellClass} text-text-muted");
            // LocalDateTime converts to the time zone of the process running the component, which
            // here is the server. The "g" pattern then formats it in the current culture.
            builder.AddContent(5, item.Date.LocalDateTime.ToString("g"));
            builder.CloseElement();

            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "class", $"{CellClass} font-mono text-text");
            builder.AddContent(8, item.AccountNumber ?? "—");
            builder.CloseElement();

            builder.OpenElement(9, "td");
            builder.AddAttribute(10, "class", $"{CellClass} text-right font-mono tabular-nums text-text");
            // Amounts show two decimals with group separators. Missing values show a dash, but a
            // missing currency shows nothing.
            builder.AddContent(11, item.Amount?.ToString("N2") ?? "—");
            builder.AddContent(12, " ");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "text-xs text-text-muted");
            builder.AddContent(15, item.Currency ?? "");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "td");
            builder.AddAttribute(17, "class", $"{CellClass} font-mono text-text");
            builder.AddContent(18, item.ErpReceiptRef ?? "—");
            builder.CloseElement();

            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "class", CellClass);
            builder.OpenComponent<Badge>(21);
            builder.AddComponentParameter(22, "Variant", StatusBadgeVariant(item.StatusDisplay));
            builder.AddComponentParameter(23, "Size", Badge.BadgeSize.Small);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(content => content.AddContent(0, item.StatusDisplay)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Example: page 3 with 25 per page and 60 results gives firstShown 51 and lastShown
        /// min(75, 60) = 60, so the text reads "Showing 51–60 of 60".
        /// </summary>
        private void RenderPager(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-center justify-between rounded-md border border-border-muted bg-surface-raised px-5 py-3 text-xs text-text-muted");

            var firstShown = (_currentPage - 1) * _pageSize + 1;
            var lastShown = Math.Min(_currentPage * _pageSize, _totalCount);
            builder.OpenElement(2, "span");
            builder.AddContent(3, $"Showing {firstShown}–{lastShown} of {_totalCount}");
            builder.CloseElement();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "flex items-center gap-1");

            RenderPageArrow(builder, 6, "caret-left", "Previous", _currentPage <= 1, _currentPage - 1);

            // The buttons cover up to two pages on each side of the current one, clipped to
            // 1.._totalPages. For example, page 3 of 3 shows pages 1 to 3, and page 5 of 10 shows
            // pages 3 to 7.
            var lastPage = Math.Min(_totalPages, _currentPage + 2);
            for (var page = Math.Max(1, _currentPage - 2); page <= lastPage; page++)
            {
                // A for loop shares one variable across all iterations. Without this copy, every
                // button's lambda would see the final value of page.
                var pg = page;
                builder.OpenComponent<Button>(7);
                builder.AddComponentParameter(8, "Variant", pg == _currentPage ? Button.ButtonVariant.Primary : Button.ButtonVariant.Ghost);
                builder.AddComponentParameter(9, "Size", Button.ButtonSize.Small);
                builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(pg)));
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, pg)));
                builder.CloseComponent();
            }

            RenderPageArrow(builder, 12, "caret-right", "Next", _currentPage >= _totalPages, _currentPage + 1);

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The disabled flag only affects how the button looks and behaves. GoToPage still checks
        /// the target page, so an out-of-range value such as 0 does nothing.
        /// </summary>
        private void RenderPageArrow(RenderTreeBuilder builder, int sequence, string icon, string ariaLabel, bool disabled, int targetPage)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<IconButton>(0);
            builder.AddComponentParameter(1, "Icon", icon);
            builder.AddComponentParameter(2, "AriaLabel", ariaLabel);
            builder.AddComponentParameter(3, "Size", Button.ButtonSize.Small);
            builder.AddComponentParameter(4, "Variant", Button.ButtonVariant.Ghost);
            builder.AddComponentParameter(5, "Disabled", disabled);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(targetPage)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The nested attribute applied to the class above provides the InteractiveServer mode. The
        /// component's events and renders therefore run on the server.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
