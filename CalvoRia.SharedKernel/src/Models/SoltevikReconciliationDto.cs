/*
 * Groups a reconciliation date, a start and end range, and the payment identifiers to reconcile;
 * the list starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace CalvoRia.SharedKernel.Models
{
    public record SoltevikReconciliationDto
    {
        public DateTimeOffset Date { get; init; }
        public DateTimeOffset StartDate { get; init; }
        public DateTimeOffset EndDate { get; init; }
        public List<string> PaymentIds { get; init; }= new();
    }
}
