using Xunit;

// Tests set FENSANIX_DATA_DIR for the whole process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
