// The program keeps its licence state, current drawing and settings in statics: test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
