using System.Collections.Generic;
using CyvaRa.Wow;
using Xunit;

namespace Garmetra.Tests
{
  // Item unique ids key the payload caches of the worker.
  public class ItemIdTests
  {
    [Fact]
    public void UniqueIdRoundTripsWithSortedBonusIds()
    {
      var id = ItemBase.CreateUniqueId(158075, new[] { 1512, 4784 }, 2, 120, 415);

      Assert.Equal("158075b1512b4784u2v120t415", id);
      var (itemId, bonusIds, upgrade, level, fakeIlvl) = ItemBase.SplitUniqueId(id);
      Assert.Equal(158075, itemId);
      Assert.Equal(new[] { 1512, 4784 }, bonusIds);
      Assert.Equal(2, upgrade);
      Assert.Equal(120, level);
      Assert.Equal(415, fakeIlvl);
    }

    [Fact]
    public void SplitReadsOlderIdsAndStopsAtTheSuffix()
    {
      var (itemId, bonusIds, upgrade, level, fakeIlvl) = ItemBase.SplitUniqueId("158075.4784.1512_mainhand");

      Assert.Equal(158075, itemId);
      Assert.Equal(new[] { 1512, 4784 }, bonusIds);
      Assert.Null(upgrade);
      Assert.Null(level);
      Assert.Null(fakeIlvl);
      Assert.Equal(0, ItemBase.SplitUniqueId(null).Id);
    }

    // An item batch tries a blank in each compared slot: a two-hand spec gets a two-handed blank.
    [Fact]
    public void BlankWeaponsFitTheSpecsWeaponRules()
    {
      Assert.Equal(ItemSubclasses.TwoHand, GearConstants.CreateBlankItem(Slots.MainHand, SubSpecs.WarriorFury).Subclass);
      Assert.Equal(ItemSubclasses.TwoHand, GearConstants.CreateBlankItem(Slots.OffHand, SubSpecs.WarriorFury).Subclass);
      Assert.Equal(ItemSubclasses.TwoHand, GearConstants.CreateBlankItem(Slots.MainHand, SubSpecs.HunterSurvival).Subclass);
    }

    // An item batch checks each candidate with CanEquipItem; one with an empty source list has no quest restriction.
    [Fact]
    public void ItemWithoutSourcesCanBeEquipped()
    {
      var item = new Item { Slot = Slots.Head, Sources = new List<ItemSource>() };

      Assert.True(CharacterComplete.CanEquipItem(item, Slots.Head, new Dictionary<Slots, Item>()));
    }
  }
}
