/*
 * One named step of a query path; the parameterless constructor leaves Name null.
 */
namespace MIF.Data
{
    public class MISegment
    {
        public string Name;
        
        public MISegment()                  
        {
            
        }
        
        public MISegment(string name)
        {
            Name = name;
        }
    }
}
