/*
 * Pairs a line's numeric id with its name; WebModel matches lines by Name.
 */
namespace Brimero.Models.Backend
{
    class DaldarenServerLineModel
    {
        public int Id;
        public string Name;

        public DaldarenServerLineModel(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
