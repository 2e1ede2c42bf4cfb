namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
}
