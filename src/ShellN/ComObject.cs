namespace ShellN
{
    /// <summary>
    /// The generic alternative to the [ComObject] class.
    /// </summary>
    /// <typeparam name="T">The type of the wrapped COM object</typeparam>
    internal class ComObject<T> : ComObject
    {
        /// <summary>
        /// The base class stores the object. Object casts it back to T on every read.
        /// </summary>
        public ComObject(T comObject) : base(comObject) { }

        /// <summary>
        /// Gets the wrapped object as the specified type.
        /// </summary>
        public new T Object => (T)base.Object;
    }
}
