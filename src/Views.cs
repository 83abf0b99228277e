/*
 * Screen identifiers with explicit numbers; KMain is 12, not 3.
 */
namespace ElsaBex
{

    public enum Views
    {
        None=0,
        Intro = 1,
        Main = 2,
        KMain = 12,

    }

}
