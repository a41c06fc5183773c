// The vault and licence services read one process-wide configuration folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
