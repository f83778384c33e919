namespace GALLANIX.Common.Types  {
	/// <summary>
	/// <para>Purpose: Interface denoting that this class is a name value pair</para>
	/// </summary>
	/// <typeparam name="TName"></typeparam>
	/// <typeparam name="TValue"></typeparam>
	public interface INameValue<TName, TValue> {

		/// <summary>
		/// Gets the Name property
		/// </summary>
		TName Name { get; }

		/// <summary>
		/// Gets the Value property
		/// </summary>
		TValue Value { get; }

	}

}
