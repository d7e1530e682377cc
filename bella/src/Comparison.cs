/*
 * Two string comparison modes, binary and case-insensitive, with values 0 and 1.
 */
namespace bella {

public enum Comparison {
  Comparison_Binary,
  Comparison_IgnoreCase,
}

}
