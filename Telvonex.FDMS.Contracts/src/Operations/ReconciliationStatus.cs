namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>ADR-024: Reconciliation status</summary>
public enum ReconciliationStatus { InSync, MissingOnServer, ExtraOnServer }
