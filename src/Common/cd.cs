namespace Common
{
    /// <summary>
    /// Confidential data: a value that goes into debug output only masked (its type and length),
    /// beside a pair z&lt;,&gt; that shows its values.
    /// </summary>
    public class cd<T>
    {
        private readonly T _value;

        public cd(T value)
        {
            _value = value;
        }

        public string Masked => _value == null ? "(null)" : new string('*', _value.ToString().Length);

        public override string ToString() => "(" + typeof(T).Name + " " + Masked + ")";
    }
}
