// Tests share the user's registry entry and config file, so they must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
