// Stand-in for the SolidWorks API: the members only DrawPress calls.
namespace SolidWorks.Interop.sldworks
{
    public partial interface ISldWorks
    {
        void DocumentVisible(bool Visible, int Type);
    }
}
