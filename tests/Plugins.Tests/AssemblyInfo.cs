using Xunit;

// PluginContext is static, as in the host: one plug-in at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
