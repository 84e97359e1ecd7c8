// Stand-in for Telvonex.Axiom Data.DataColumn: a table column's title and the cell template for a row.
using Microsoft.AspNetCore.Components;

namespace Telvonex.Axiom.Components.Data;

public sealed class DataColumn<TItem>
{
    public string Title { get; set; } = "";

    public Func<TItem, RenderFragment>? Template { get; set; }
}
