namespace Tiny11Builder.App;

/// <summary>The kinds of background operation; one runs at a time.</summary>
internal enum OperationKind { Build, Resume, Inspect, Download, Inventory, Recover, Elevate, Check, Choose, Other }

/// <summary>What asking a run to cancel meant.</summary>
internal enum CancelRequest { Requested, AlreadyRequested, Settled }

internal enum NoticeLevel { Info, Warning, Error }

internal enum CancelStage { Confirming, Cancelling, Ended, Closed }

internal enum CancelTone { Neutral, Warning, Error, Done }

internal enum CancelLink { None, OpenLogs, CopyDetails }

/// <summary>Cleanup phases only move forward, in this order; Waiting is the unset default.</summary>
internal enum CancelPhase { Waiting, DiscardingMount, SavingLogs }
