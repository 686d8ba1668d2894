/*
 * Holds a person's name, ID and age as settable properties.
 */
namespace RallaVia
{
    class Person
    {        
        public string Name { get; set; }
        public string ID { get; set; }
        public int Age { get; set; }
    }
}
