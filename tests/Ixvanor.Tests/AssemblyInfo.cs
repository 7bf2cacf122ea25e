using Xunit;

// The tests share one WinForms message loop thread and process-wide state (PlayerControl).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
