namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>Reconciliation status</summary>
public enum ReconciliationStatus { InSync, MissingOnServer, ExtraOnServer }
