using Xunit;

// The stores open LiteDB and SQLite files and several tests host servers; LiteDB's shared
// BsonMapper is not safe to initialise from parallel test classes, so the classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
