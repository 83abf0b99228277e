/*
 * Lets a view control report which Views entry it represents.
 */
namespace ElsaBex;
public interface IViewControl
{
    Views Id { get; }
}
