namespace MassTransit;


/// <summary>
/// An activity that compensates from the log its execution left.
/// </summary>
public interface ICompensateActivity<in TLog>
    where TLog : class
{
}
