/*
 * An internal class with an empty constructor and no other members.
 */
using System.Windows.Forms;

namespace Pelbeza.Configuration
{
    internal class ProductKeyForm
    {
        public ProductKeyForm()
        {
        }
    }
}
