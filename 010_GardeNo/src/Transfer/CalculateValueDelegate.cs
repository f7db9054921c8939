using System.Linq;
using GardeNo.Utilities;

namespace GardeNo.Transfer {
    /// <summary> Allows to compare two key values of two TO as they are generated for sorting purposes.
    ///<listheader><term class="word">key</term>
    ///<description class="word">the key for sorting was created string created from the value of configureable field</description></listheader> 
    ///<listheader><term class="word">baseObject</term>
    ///<description class="word">owning TO for property CalculateValueDelegate.operand2</description></listheader> 
    ///<returns>object: value 0 for both values are equal. Lessd or greater for inequality. All comparable objects, like int, string, char, ...)<returns>
    ///</summary>
    public delegate object CalculateValueDelegate<T>(T baseObject, string key) where T : AbstractDeepTO;
}
