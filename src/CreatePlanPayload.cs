/*
 * Holds the name, address id and data for a plan.
 */
namespace ObriZa
{
    public class CreatePlanPayload
    {
        public string Name { get; set; }
        public string AddressId { get; set; }
        public string Data { get; set; }
    }
}
