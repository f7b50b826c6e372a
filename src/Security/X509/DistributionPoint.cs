namespace Security.X509
{
	using global::Serialization.BER;
	using Security.X500;

	/// <summary>
	/// Defines a CRL distribution point.
	/// </summary>
	public class DistributionPoint
	{
		/// <summary>
		/// Gets or sets the reasons.
		/// </summary>
		/// <value>
		/// The reasons.
		/// </value>
		public byte[] Reasons { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public GeneralName Name { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="DistributionPoint"/> class.
		/// </summary>
		public DistributionPoint()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DistributionPoint"/> class.
		/// </summary>
		/// <param name="node">The node.</param>
		public DistributionPoint(BERNode node)
		{
			this.Load(node);
		}

		/// <summary>
		/// Loads parent node.
		/// </summary>
		/// <param name="parentnode">The parent node.</param>
		/// <exception cref="BERException"></exception>
		public void Load(BERNode parentnode)
		{
			// Any tag other than SEQUENCE throws before fields are read.
			parentnode.ValidateTag(UniversalTags.SEQUENCE);

			foreach (BERNode distributionpointnode in parentnode.Nodes)
			{
				// Fields are identified by context tag: [0] is the distribution point name and [1]
				// the reason flags. Anything else, such as a CRL issuer, is ignored.
				switch (distributionpointnode.Tag.Number)
				{
					case 0:
						{
							this.LoadName(distributionpointnode);
							break;
						}
					case 1:
						{
							// Reason flags are kept as the raw bit string contents, unparsed.
							this.Reasons = distributionpointnode.Value;
							break;
						}
					default:
						{
							break;
						}
				}
			}
		}

		/// <summary>
		/// Loads the name.
		/// </summary>
		/// <param name="parentnode">The parentnode.</param>
		/// <exception cref="BERException"></exception>
		private void LoadName(BERNode parentnode)
		{
			foreach (BERNode namenode in parentnode.Nodes)
			{
				// Only the full-name form [0] is read, and only its first general name; a later
				// [0] overwrites an earlier one.
				switch (namenode.Tag.Number)
				{
					case 0:
						{
							this.Name = new GeneralName(namenode.Nodes[0]);
							break;
						}
					default:
						{
							break;
						}
				}
			}
		}

		/// <summary>
		/// Toes the node.
		/// </summary>
		/// <returns>The de-serialized DER node.</returns>
		public BERNode ToNode()
		{
			BERNode node = BERNode.CreateSequence();

			if (this.Name != null)
			{
				// Written as [0] wrapping [0]: the distribution point name, then the full-name
				// choice.
				BERNode dpnamenode = new BERNode(new X690Tag(TagClass.CONTEXT, true, 0));
				dpnamenode.Nodes.Add(BERNode.CreateContextSpecific(0, this.Name.ToNode()));
				node.Nodes.Add(dpnamenode);
			}

			return node;
		}
	}
}
