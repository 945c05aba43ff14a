/*
 * Unit tests for GearJsonEditor's editing of gear JSON strings, where components sit under
 * Packet.Comps as letter keys holding an id c and a value v beside a Length count, and id 21 holds
 * the sight. They need no game world, so the class joins no collection.
 */
using SelectableScopes;
using Xunit;

namespace SelectableScopes.Tests
{
    public sealed class GearJsonEditorTests
    {
        /// <summary>
        /// Component a is id 2 and b is the sight, id 21, set to 3.
        /// </summary>
        private const string WithSight = "{\"Name\":\"A\",\"Packet\":{\"Comps\":{\"Length\":2,\"a\":{\"c\":2,\"v\":5},\"b\":{\"c\":21,\"v\":3}}}}";
        private const string NoSight = "{\"Name\":\"A\",\"Packet\":{\"Comps\":{\"Length\":3,\"a\":{\"c\":2,\"v\":5},\"b\":{\"c\":16,\"v\":9},\"c\":{\"c\":31,\"v\":true}}}}";

        [Fact]
        public void TrySetSight_RewritesTheSightOrLeavesTheSameOne()
        {
            Assert.Equal(SightEditResult.Updated, GearJsonEditor.TrySetSight(WithSight, 7, out string updated));
            Assert.True(GearJsonEditor.TryGetComponentValue(updated, 21, out long sight));
            Assert.Equal(7, sight);
            Assert.Equal("A", GearJsonEditor.GetDisplayName(updated));
            // Asking for the sight already set returns Unchanged and hands back the very same
            // string instance.
            Assert.Equal(SightEditResult.Unchanged, GearJsonEditor.TrySetSight(WithSight, 3, out string same));
            Assert.Same(WithSight, same);
        }

        [Fact]
        public void TrySetSight_AppendsAtTheNextLetterAndBumpsLength()
        {
            // With no id 21 present, the sight is added under the letter at index Length, "d" for
            // Length 3, and Length becomes 4.
            Assert.Equal(SightEditResult.Updated, GearJsonEditor.TrySetSight(NoSight, 7, out string updated));
            Assert.Contains("\"Length\":4", updated);
            Assert.Contains("\"d\":{\"c\":21,\"v\":7}", updated);
        }

        [Fact]
        public void TrySetSight_FailsWithoutComponentsOrAFreeSlot()
        {
            Assert.Equal(SightEditResult.Failed, GearJsonEditor.TrySetSight("not json", 7, out _));
            Assert.Equal(SightEditResult.Failed, GearJsonEditor.TrySetSight("{\"Packet\":{}}", 7, out _));
            // Length 26 leaves no letter after "z" for a new key.
            Assert.Equal(SightEditResult.Failed, GearJsonEditor.TrySetSight("{\"Packet\":{\"Comps\":{\"Length\":26}}}", 7, out _));
            // Length disagrees with the keys and its slot is taken.
            Assert.Equal(SightEditResult.Failed, GearJsonEditor.TrySetSight("{\"Packet\":{\"Comps\":{\"Length\":1,\"a\":{\"c\":3,\"v\":1},\"b\":{\"c\":2,\"v\":1}}}}", 7, out _));
        }

        [Fact]
        public void ComponentSignature_LeavesOutTheSightAndZerosAndSortsById()
        {
            // Input a carries a sight entry and a zero-valued id 4, both dropped, and lists ids
            // out of order, while b holds only the remaining two, so the signatures match; Length
            // plays no part.
            string a = "{\"Packet\":{\"Comps\":{\"Length\":3,\"a\":{\"c\":16,\"v\":9},\"b\":{\"c\":21,\"v\":3},\"c\":{\"c\":2,\"v\":5},\"d\":{\"c\":4,\"v\":0}}}}";
            string b = "{\"Packet\":{\"Comps\":{\"Length\":2,\"a\":{\"c\":2,\"v\":5},\"b\":{\"c\":16,\"v\":9}}}}";
            Assert.Equal("2:5;16:9", GearJsonEditor.ComponentSignature(a));
            Assert.Equal(GearJsonEditor.ComponentSignature(a), GearJsonEditor.ComponentSignature(b));
            // A boolean value true is written as 1.
            Assert.Equal("2:5;16:9;31:1", GearJsonEditor.ComponentSignature(NoSight));
            Assert.Null(GearJsonEditor.ComponentSignature("[1]"));
        }
    }
}
