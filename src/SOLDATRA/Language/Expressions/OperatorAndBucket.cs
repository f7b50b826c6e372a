namespace SOLDATRA.Language.Expressions
{
    using LogicalSchema;

    /// <summary>
    /// One entry of a bucket collection: the operator that joins the bucket to the entries before
    /// it (null for the first entry) and the bucket.
    /// </summary>
    class OperatorAndBucket
    {
        public Operator Operator { get; }

        public Bucket Bucket { get; set; }

        public OperatorAndBucket(Operator op, Bucket bucket)
        {
            Operator = op;
            Bucket = bucket;
        }
    }
}
