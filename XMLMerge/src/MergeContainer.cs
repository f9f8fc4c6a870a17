/*
 * Holds a Type name and a Change flag, both fixed at construction; MergeAndSave merges flagged
 * names.
 */
namespace XMLMerge
{
    public class MergeContainer
    {
        public string Name { get; private set; }
        public bool Change { get; private set; }
        public MergeContainer(string name, bool change)
        {
            this.Name = name;
            this.Change = change;
        }
        
    }
}
