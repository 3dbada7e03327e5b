/*
 * Holds one config string and no logic.
 */
namespace NorvaTra.JsonEntities
{ 
public class C8yConfiguration1
{
    public string config { get; set; }
}
}
