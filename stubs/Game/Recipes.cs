// Stand-in for the game's crafting list: recipes of required items or liquids and a result.
using System.Collections.Generic;

public class RecipeItem
{
    public float amount;
    public bool specific, isLiquid, destroyItem = true;
    public string specificId;
    public CraftingQuality quality;
    public RecipeItem() { }
    public RecipeItem(float amount) { this.amount = amount; }
}

public class RecipeResult
{
    public string id;
    public bool isLiquid, dontDrainResultLiquid;
    public float resultCondition = 1f;
    public int amount = 1;
}

public class Recipe
{
    public int INT;
    public bool isRepair;
    public Recipes.RecipeCategory category;
    public RecipeResult result;
    public List<RecipeItem> items = new List<RecipeItem>();
}

public static class Recipes
{
    public enum RecipeCategory { Craft, Tools, Medical, Food, Utility, Backpack, Refinery, Fluids }
    public static List<Recipe> recipes = new List<Recipe>();
}
