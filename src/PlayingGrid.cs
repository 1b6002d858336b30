/*
 * Stores cards in a rows-by-cols array of card stacks, all created up front so no cell is null.
 * The GridCoords accessors check bounds first and return null or 0 for positions outside the grid,
 * while placeCard throws ArgumentException. The row/col overload of getTopCard and getCards index
 * the array directly, so they need in-range input. Card lookup and the searches for empty or
 * filled cells scan in row-major order.
 */
using System;
using System.Collections.Generic;

/**
 * A grid of card stacks in which cards are placed.
 */
public class PlayingGrid {

	private int m_rows;
	private int m_cols;
	private CardStack[,] m_cells;

	public PlayingGrid(int rows, int cols)
	{
		m_rows = rows;
		m_cols = cols;
		m_cells = new CardStack[rows, cols];
		for(int i=0; i<rows; i++)
		{
			for(int j=0; j<cols; j++)
			{
				m_cells[i, j] = new CardStack();
			}
		}
	}

	public int getRows() {
		return m_rows;
	}

	public int getCols() {
		return m_cols;
	}

	public bool isInBounds(GridCoords coords) {
		return (coords.getRow() >= 0 && coords.getRow() < m_rows) && (coords.getCol() >= 0 && coords.getCol() < m_cols);
	}

	public Card getTopCard(int row, int col) {
		// There is no bounds check here, so row and col must be in range.
		CardStack stack = m_cells[row, col];
		return stack.getTopCard();
	}
	public Card getTopCard(GridCoords coords) {
		if(!isInBounds(coords)) 
		{
			return null;
		}
		return getCardStack(coords).getTopCard();
	}
	
	public Card getUnderCard(GridCoords coords) {
		if(!isInBounds(coords)) 
		{
			return null;
		}
		return getCardStack(coords).getUnderCard();
	}
	
	public int getCardCount(GridCoords coords) {
		if(!isInBounds(coords)) 
		{
			return 0;
		}
		return getCardStack(coords).size();
	}

	public void placeCard(Card card, GridCoords coords) {
		if(!isInBounds(coords)) 
		{
			throw new System.ArgumentException("Coords out of bounds: " + coords);
		}
		getCardStack(coords).addCard(card);
	}
	
	/// <summary>
	/// Remove card from grid
	/// </summary>
	/// <param name="card">
	/// The card to identify for removal<see cref="Card"/>
	/// </param>
	/// <returns>
	/// The GridCoords of the removed card<see cref="GridCoords"/>
	/// </returns>
	public GridCoords removeCard(Card card) {
		// Only the first stack found holding the card loses it; a card that is not on the grid
		// leaves the grid unchanged and returns GridCoords.INVALID.
		GridCoords coords = getCoords(card);
		if(coords.Valid()) {
			getCardStack(coords).removeCard(card);
		}
		return coords;
	}
	
	public GridCoords getCoords(Card card) {
		// Row-major scan, so when the card sits in several stacks the topmost, then leftmost,
		// position is returned.
		for(int row = 0; row < m_rows; row++) {
			for(int col = 0; col < m_cols; col++) {
				CardStack stack = m_cells[row, col];
				if(stack.contains(card)) {
					return new GridCoords(row, col);
				}
			}
		}
		return GridCoords.INVALID;
	}
	public GridCoords getEmptyCell() {
		// Returns the first empty stack in row-major order; e.g. in a 2×2 grid where only (0,0)
		// holds cards this returns (0,1), and INVALID if every cell is filled.
		for(int row = 0; row < m_rows; row++) {
			for(int col = 0; col < m_cols; col++) {
				CardStack stack = m_cells[row, col];
				if(stack.isEmpty()) {
					return new GridCoords(row, col);
				}
			}
		}
		return GridCoords.INVALID;
	}
	public GridCoords getNonEmptyCell() {
		for(int row = 0; row < m_rows; row++) {
			for(int col = 0; col < m_cols; col++) {
				CardStack stack = m_cells[row, col];
				if(!stack.isEmpty()) {
					return new GridCoords(row, col);
				}
			}
		}
		return GridCoords.INVALID;
	}

	private CardStack getCardStack(GridCoords coords) {
		return m_cells[coords.getRow(), coords.getCol()];
	}
	
	/**
	 * Returns a new List each invocation. Can be modified.
	 */
	public List<Card> getCards(GridCoords coords) {
		return m_cells[coords.getRow(), coords.getCol()].getCards();
	}

}
