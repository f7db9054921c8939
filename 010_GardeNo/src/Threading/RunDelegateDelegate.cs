/*
 * Declares the signature for running a delegate with an object array of arguments and getting an
 * object back.
 */
namespace GardeNo.Threading {
    public delegate object RunDelegateDelegate(System.Delegate runMethod, object[] parameters);
}
