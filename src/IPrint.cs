/*
 * Declares a text output contract with two string methods, print and dprint.
 */
namespace MODTest
{
    //
    // some interface
    //
    public interface IPrint
    {
        void print(string txt);
        void dprint(string txt);
    }
}
