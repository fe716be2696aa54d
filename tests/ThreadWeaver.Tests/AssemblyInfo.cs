using Xunit;

// The keyring, the servers and Avalonia's UI thread are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
