/*
 * A generic pair of start and end bounds. FileUpload uses it for half-open byte ranges and widens
 * End when it merges ranges.
 */
namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    public class Interval<T>
    {
        public Interval()
        {

        }

        public Interval(T start, T end)
        {
            Start = start;
            End = end;
        }

        public T Start { get; set; }
        public T End { get; set; }
    }
}
