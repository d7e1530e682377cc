/*
 * Declares two plain enumerations: Radix with two members, FilmFit with four.
 */
namespace bella {
    public enum Radix {
        Radix_Dec,
        Radix_Hex,
    }

    public enum FilmFit {
        FilmFit_Horizontal,
        FilmFit_Vertical,
        FilmFit_Fill,
        FilmFit_Overscan,
    }
}
