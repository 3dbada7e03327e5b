/*
 * An empty class, so only whether an instance is present can carry meaning.
 */
namespace NorvaTra.JsonEntities
{ 
public class C8yIsDevice1
{

}
}
